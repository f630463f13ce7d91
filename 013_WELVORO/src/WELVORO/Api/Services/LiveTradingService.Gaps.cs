/*
 * Holds the bulk of a live session's state, together with the small types and helper functions the
 * live trading service shares. LiveSessionEntry is one mutable record per session: its get-only
 * collections and lock objects are created with the entry, while scalar and nullable fields are
 * filled in as the session starts, connects and trades. Status decides which sessions
 * GetActiveSessions returns. The other helpers normalise text and times, read numeric algorithm
 * parameters with the invariant culture, check start requests, choose venue options through a
 * fallback chain and align times to bar starts. ManualCommandQueue runs a session's manual
 * commands one after another on a chain of tasks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine;
using Analytics.Series;
using Backtesting;
using Bar = WELVORO.Core.Models.Bar;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>
    /// The session state under the names the service reads and writes it by.
    /// </summary>
    private sealed partial class LiveSessionEntry
    {
        /// <summary>
        /// Empty until the creator sets it; SessionId below is only another name for the same
        /// value.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public string SessionId => Id;
        /// <summary>
        /// Initialised with the null-forgiving operator, so it must be assigned before anything
        /// reads it; DescribeSession and GetVenueOptions dereference it without a check.
        /// </summary>
        public LiveSessionStartRequest Request { get; set; } = null!;
        public LiveSessionStatus Status { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Settable, so a stop or restart can cancel this source and put a new one in its place
        /// while the entry object stays the same.
        /// </summary>
        public CancellationTokenSource Cts { get; set; } = new();

        // Instrument and engine
        public Symbol Symbol { get; set; } = null!;
        public Symbol HistoricalSymbol { get; set; } = null!;
        /// <summary>
        /// Optional; GetEngineSymbol falls back to Symbol when this is null.
        /// </summary>
        public Symbol? EngineSymbol { get; set; }
        public Timeframe Resolution { get; set; }
        public long SymbolId { get; set; }
        public long BrokerSymbolId { get; set; }
        public int SignedLeaveQty { get; set; }
        public ProtoOASymbol? BrokerSymbolDetails { get; set; }
        public LiveBrokerQuantityContract QuantityContract { get; set; } = null!;
        public LiveBrokerPriceContract? PriceContract { get; set; }
        public BacktestInstrumentRequest? InstrumentDefinition { get; set; }
        public object? ContinuousFutures { get; set; }
        public BacktestEngine? Engine { get; set; }
        public AlgorithmBase? Algorithm { get; set; }
        public BacktestConfig LiveConfiguration { get; set; } = null!;
        public IReadOnlyDictionary<string, string> UserParameters { get; set; } = new Dictionary<string, string>();
        public IEventBus? EventBus { get; set; }
        public int MaxChartBars { get; set; }
        public CurrencyGraph? CurrencyGraph { get; set; }
        /// <summary>
        /// The list keeps the requested order of additional instruments, while ExecutionInstruments
        /// below gives keyed concurrent lookup of the same kind of object by a long id.
        /// </summary>
        public List<AdditionalInstrument> AdditionalInstruments { get; } = new();
        public ConcurrentDictionary<long, AdditionalInstrument> ExecutionInstruments { get; } = new();
        public LiveReleaseSessionCheckpoint? ReleaseCheckpoint { get; set; }
        public bool PreparingRelease { get; set; }

        // Ownership and identity
        public LiveSessionEntry? ExecutionOwner { get; set; }
        public string? PortfolioId { get; set; }
        public string? StrategyKey { get; set; }
        public string? StrategyRunId { get; set; }
        public string? PreviousStrategyRunId { get; set; }
        public string? AllocationBasisId { get; set; }
        /// <summary>
        /// Empty by default; IsBoundToSharedBroker compares it ordinally with a connection's Key to
        /// decide which sessions belong to that connection.
        /// </summary>
        public string SharedBrokerKey { get; set; } = string.Empty;
        public string? ProviderId { get; set; }
        public string? DataFeedKey { get; set; }
        public string? RunningOn { get; set; }
        public bool IsRemote { get; set; }
        public bool IsSimulation { get; set; }
        public bool IsRecoveredSession { get; set; }
        public string? RemoteSessionId { get; set; }
        public LiveSessionStatusResponse? RemoteStatus { get; set; }
        public DateTime? RemoteStartResponseStartedAt { get; set; }
        public List<LivePositionDto>? RemotePositionRows { get; set; }
        public List<LiveTradeDto>? RemoteTradeRows { get; set; }
        public List<LiveLocalOrderDto>? RemoteLocalOrderRows { get; set; }
        public LiveBrokerSnapshotObservationDto? RemoteBrokerObservation { get; set; }
        public IReadOnlyList<UnavailableChartIndicatorDto> RemoteUnavailableChartIndicators { get; set; } = Array.Empty<UnavailableChartIndicatorDto>();
        public IReadOnlyList<LiveManualActionDefinition> RemoteManualActions { get; set; } = Array.Empty<LiveManualActionDefinition>();

        // Broker connection
        public ILiveBrokerClient BrokerClient { get; set; } = null!;
        public ILiveBrokerClient? MarketDataClient { get; set; }
        public LiveVenueConnectionOptions? BrokerVenueOptions { get; set; }
        public LiveVenueConnectionOptions? DataFeedVenueOptions { get; set; }
        public LiveVenueConnectionOptions? HistoricalDataVenueOptions { get; set; }
        public LiveVenueConnectionOptions? SupplementalHistoricalDataVenueOptions { get; set; }
        public string? BrokerAccountCurrency { get; set; }
        public string? AccountCurrency { get; set; }
        public decimal? BrokerAccountBalance { get; set; }
        public bool HasPushedBalance { get; set; }
        public string? LastBrokerError { get; set; }
        public string? BrokerSyncStatus { get; set; }
        public string? BrokerSyncDetails { get; set; }
        public string? BrokerSyncDriftReason { get; set; }
        public DateTime? LastBrokerSyncAtUtc { get; set; }
        public DateTime? LastBrokerExecutionEventAtUtc { get; set; }
        public DateTime? LastBrokerFillEventAtUtc { get; set; }
        public DateTime? LastBrokerAccountSnapshotAtUtc { get; set; }
        public decimal? LastBrokerAccountSignedQuantityLots { get; set; }
        public VirtualAllocation? BrokerBackedVirtualAllocation { get; set; }
        public DateTime? LastBrokerBackedAllocationRefreshAtUtc { get; set; }
        public long? ExplicitAuthorityRecoveryEpoch { get; set; }
        public decimal FixedMarginPerLotBuy { get; set; }
        public decimal FixedMarginPerLotSell { get; set; }
        public DateTime? FixedMarginObservedAtUtc { get; set; }

        // Risk conversion
        public string? RiskValuationCurrency { get; set; }
        public string? RiskConversionSymbol { get; set; }
        public int RiskConversionSymbolId { get; set; }
        public decimal? RiskConversionRate { get; set; }
        public decimal RiskConversionBid { get; set; }
        public decimal RiskConversionAsk { get; set; }
        public bool RiskConversionIsInverse { get; set; }
        public DateTime? RiskConversionObservedAtUtc { get; set; }

        // Live input and market data
        public string? LiveInputStatus { get; set; }
        public string? LiveInputDetails { get; set; }
        public DateTime? LiveInputFaultAtUtc { get; set; }
        public bool IsLiveInputStale { get; set; }
        public long LiveInputBrokerErrorRevision { get; set; }
        public DateTime? LastAcceptedSpotTimestampUtc { get; set; }
        public DateTime? LiveSpotsBufferedFromUtc { get; set; }
        public LiveBrokerMarketDataFault? MarketDataFault { get; set; }
        public EventHandler<LiveBrokerMarketDataFault>? MarketDataFaultHandler { get; set; }
        public string? MarketDataRecoveryWaitReason { get; set; }
        public bool MarketDataRecoveryInProgress { get; set; }
        public Task? MarketDataRecoveryTask { get; set; }
        /// <summary>
        /// Settable so a restart can replace a completed source with a fresh one;
        /// RunContinuationsAsynchronously keeps waiters' continuations off the thread that
        /// completes it.
        /// </summary>
        public TaskCompletionSource MarketDataRecoveryRestartSignal { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// A plain Queue, so spots buffered here during recovery must be added and drained under
        /// one lock.
        /// </summary>
        public Queue<ProtoOASpotEvent> MarketDataRecoverySpotBuffer { get; } = new();
        public string? LastPublishedFeedHealthState { get; set; }
        public string? MinuteBarSubscriptionKey { get; set; }
        public bool MinuteBarSubscriptionActive { get; set; }
        public bool MinuteBarSubscriptionUsesSharedClient { get; set; }
        public EventHandler<LiveBrokerMinuteBar>? MinuteBarHandler { get; set; }
        public Channel<LiveBrokerMinuteBar>? MinuteBarChannel { get; set; }
        public Bar? LastProcessedMinuteBarPayload { get; set; }
        public List<PendingBarItem> PendingCompletedMultiInstrumentMinuteBars { get; } = new();
        public MarketDataSubscription? TradeCandles { get; set; }
        /// <summary>
        /// Get-only, so it completes at most once for the life of the entry; later waiters see it
        /// already completed.
        /// </summary>
        public TaskCompletionSource ManualChartStartupHistoryReady { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTime? ManualChartHistoryBridgeThroughUtc { get; set; }
        public Task? StreamTask { get; set; }

        // Orders, positions and trades
        public ConcurrentDictionary<long, TrackedOrder> TrackedOrders { get; } = new();
        public ConcurrentDictionary<long, TrackedOrder> TrackedBrokerOrders { get; } = new();
        public ConcurrentDictionary<long, string> TrackedOrderKinds { get; } = new();
        public ConcurrentDictionary<long, long> TrackedTradeIds { get; } = new();
        public ConcurrentDictionary<long, PendingOrderEntry> PendingOrders { get; } = new();
        public ConcurrentDictionary<long, long> PendingOrderIdsByBrokerId { get; } = new();
        public ConcurrentDictionary<long, LiveLocalOrderDto> PendingBrokerLocalOrders { get; } = new();
        public ConcurrentDictionary<long, LiveOrderDto> OpenOrders { get; } = new();
        public ConcurrentDictionary<long, LiveOrderDto> Orders { get; } = new();
        public ConcurrentDictionary<long, LiveLocalOrderDto> LocalOrders { get; } = new();
        public ConcurrentDictionary<long, TrackedOrder> OrderMappings { get; } = new();
        /// <summary>
        /// Dictionaries of long to byte are used as concurrent sets: only the key matters and the
        /// byte value carries nothing.
        /// </summary>
        public ConcurrentDictionary<long, byte> ReservedLocalOrderIds { get; } = new();
        public ConcurrentDictionary<long, byte> VirtualOrderIds { get; } = new();
        public ConcurrentDictionary<long, TrackedOrder> OwnedExitOrders { get; } = new();
        public ConcurrentDictionary<long, decimal> AwaitedFillQuantities { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> BrokerPositionRows { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> OwnedPositionRows { get; } = new();
        public int OpenPositions { get; set; }
        public PositionDictionary<LivePositionDto> openPositions { get; } = new();
        public PositionDictionary<LivePositionDto> LastPositionsById { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> PositionsById { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> SharedPositions { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> LiveTargetPositions { get; } = new();
        public ConcurrentDictionary<long, LivePositionDto> AuthoritativePositions { get; } = new();
        public ConcurrentDictionary<long, PositionMeta> BrokerPositions { get; } = new();
        public ConcurrentDictionary<long, long> BrokerPositionIds { get; } = new();
        public ConcurrentDictionary<long, long> BrokerPositionIdsByOrder { get; } = new();
        /// <summary>
        /// Position keys are strings compared ordinally, so case differences give separate entries.
        /// </summary>
        public ConcurrentDictionary<string, long> PositionIdsByKey { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, long> CachedPositionIds { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<long, DateTime> PendingCloseBrokerPositionIds { get; } = new();
        public ConcurrentDictionary<string, string> PendingCloseAuditRunIds { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<long, byte> PendingCloseSettlementDealIds { get; } = new();
        public ConcurrentDictionary<long, LiveBrokerOwnedPositionReductionRequest> PendingReductionRequests { get; } = new();
        public ConcurrentDictionary<long, DateTime> PositionFillLatencyExemptUntilUtc { get; } = new();
        public ConcurrentDictionary<long, int> RecentlyExemptedPositionIds { get; } = new();
        /// <summary>
        /// Each id maps to a rank together with a sequence number, kept as a named tuple.
        /// </summary>
        public ConcurrentDictionary<long, (int Rank, long Sequence)> ExternalQuantityAdjustmentRank { get; } = new();
        public ConcurrentDictionary<string, int> RecordedAllocationAdjustmentKeys { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, LiveTradeDto> Trades { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, LiveTradeDto> RestoredTrades { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<long, LiveTradeDto> TradesById { get; } = new();
        public ConcurrentDictionary<long, LiveTradeDto> OpenTrades { get; } = new();
        public List<LiveTradeAuditEventDto> TradeAuditEvents { get; } = new();
        public decimal OpenQuantity { get; set; }
        public ConcurrentDictionary<long, ProtoOADeal> RecentBrokerCloseDeals { get; } = new();
        public ConcurrentDictionary<long, decimal> RecoveredDealLots { get; } = new();
        public ConcurrentDictionary<long, byte> AttributedCloseDealIds { get; } = new();
        public ConcurrentDictionary<long, byte> ReflectedDealIds { get; } = new();
        public ConcurrentDictionary<long, byte> DealIdsClosedBeforeRestart { get; } = new();
        /// <summary>The deals found at a restart, by deal id: the side sign of the position they close and their broker order id.</summary>
        public ConcurrentDictionary<long, (int, long)> RestartDeals { get; } = new();
        public int RecoveredPositionCount { get; set; }
        public int RecoveredOrderCount { get; set; }
        /// <summary>
        /// A plain Dictionary, not a concurrent one, so concurrent writers must be serialised
        /// outside it.
        /// </summary>
        public Dictionary<long, LivePositionDto> FillSnapshots { get; } = new();
        public List<PositionSnapshot> Snapshots { get; } = new();
        /// <summary>
        /// Exposes EntryExposuresByOrder read-only under different tuple names; tuples convert by
        /// position, so EntrySign reads as SourceSign and EntryVolume as Volume.
        /// </summary>
        public IEnumerable<KeyValuePair<long, (int SourceSign, long Volume)>> PositionEntryExposures => EntryExposuresByOrder;

        // Protection
        public ConcurrentDictionary<long, ProtectionRequirements> ProtectionRequirementsByBrokerOrder { get; } = new();
        public ConcurrentDictionary<long, ProtectionRequirements> ProtectionRequirementsByLocalOrder { get; } = new();
        public ConcurrentDictionary<string, ProtectionRequirements> ProtectionRequirementsByLabel { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<long, ProtectionRequirements> ProtectionRequirementsByPosition { get; } = new();
        public ConcurrentDictionary<long, ProtectionRequirements> ProtectionRequirementsByTrackedOrder { get; } = new();
        public ConcurrentDictionary<long, ProtectionRequirements> ResolvedProtectionRequirements { get; } = new();
        public ConcurrentDictionary<long, ProtectionLevels> PositionProtectionLevels { get; } = new();
        public ConcurrentDictionary<long, ProtectionLevels> TrackedProtectionLevels { get; } = new();
        public ConcurrentDictionary<long, ProtectionOrderRecord> ProtectionOrders { get; } = new();
        public ConcurrentDictionary<long, ProtectionLevels> PendingProtectionUpdates { get; } = new();
        public ConcurrentDictionary<long, int> PendingProtectionMasks { get; } = new();
        public ConcurrentDictionary<long, int> CheckedSymbolDigits { get; } = new();

        // Symbols and contracts
        public ConcurrentDictionary<long, int> SymbolDigits { get; } = new();
        public ConcurrentDictionary<long, int> SymbolDigitsById { get; } = new();
        public ConcurrentDictionary<long, string> SymbolNames { get; } = new();
        public ConcurrentDictionary<long, string> SymbolNamesById { get; } = new();
        public ConcurrentDictionary<long, string> BrokerSymbolNames { get; } = new();
        public ConcurrentDictionary<long, LiveBrokerQuantityContract> QuantityContracts { get; } = new();
        public ConcurrentDictionary<long, LiveBrokerQuantityContract> SymbolQuantityContracts { get; } = new();
        public ConcurrentDictionary<long, LiveBrokerPriceContract> PriceContracts { get; } = new();

        // Execution queues
        public Queue<CommandEntry> PendingExecutions { get; } = new();
        public bool ExecutionDrainScheduled { get; set; }
        public Queue<ProtoOAExecutionEvent> StartupExecutionBuffer { get; } = new();
        public bool StartupExecutionBuffering { get; set; }
        public string? StartupExecutionBufferFailure { get; set; }
        /// <summary>
        /// Holds order id and update time pairs in arrival order; being a plain Queue, it must be
        /// used under a lock.
        /// </summary>
        public Queue<(long OrderId, long updatedAt)> SeenOrderUpdateQueue { get; } = new();
        /// <summary>
        /// Get-only, so all manual commands of this session share one chain and run in the order
        /// they were queued.
        /// </summary>
        public ManualCommandQueue ManualCommandQueue { get; } = new();

        // Monitored broker accounts
        public ConcurrentDictionary<string, byte> _monitoredBrokerInstances { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, int> _monitoredBrokerRetryAttempts { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, byte> _monitoredBrokerPendingAccounts { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, byte> _monitoredBrokerTargetWaitRecoveryScheduled { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, byte> _monitoredBrokerUnauthorizedStreakLinkKeys { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<long, string> _monitoredBrokerOwnerProfileIdByLongLinkKey { get; } = new();

        // Approved accounts and feeds, graph spots, strategy loop
        public ConcurrentDictionary<string, LiveSessionEntry> ApprovedExecutionAccounts { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, LiveSessionEntry> ApprovedDataFeeds { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Carries ControlItem pairs, each spot together with the feed session it came from.
        /// </summary>
        public Channel<ControlItem>? GraphSpotChannel { get; set; }
        public Task? StrategyLoopStopTask { get; set; }
        public decimal NetPositionQuantity { get; set; }
        public DateTime LastRefreshCompletedAtUtc { get; set; }
        /// <summary>
        /// Read and changed only through Interlocked in NextRequestId.
        /// </summary>
        private long _lastRequestId;
        /// <summary>
        /// Atomic, so threads calling at once each get a distinct id; the first call returns 1, and
        /// Interlocked.Increment wraps rather than throws at long.MaxValue.
        /// </summary>
        public long NextRequestId() => Interlocked.Increment(ref _lastRequestId);
        public ConcurrentDictionary<long, long> LinkedHedgePositionIds { get; } = new();
        public ConcurrentDictionary<long, byte> SeenOrderUpdateIds { get; } = new();
        public ConcurrentDictionary<long, byte> ClaimedPositionIds { get; } = new();
        public ConcurrentDictionary<long, byte> TrackedPositionIds { get; } = new();
        public ConcurrentDictionary<long, byte> PendingWorkPositionIds { get; } = new();
        public ConcurrentDictionary<long, byte> TrackedBrokerOrderIds { get; } = new();
        public ConcurrentDictionary<long, byte> LocalSymbolIds { get; } = new();
        public ConcurrentDictionary<long, (int EntrySign, long EntryVolume)> EntryExposuresByOrder { get; } = new();

        // Locks
        public object EngineGate { get; } = new();
        public object MarketDataProcessingGate { get; } = new();
        public object MarketDataRecoveryGate { get; } = new();
        public object MarketDataFaultGate { get; } = new();
        public object ExposureProjectionGate { get; } = new();
        public object VirtualAllocationGate { get; } = new();
        public object DealReconciliationLock { get; } = new();
        public object DealAttributionGate { get; } = new();
        public object BrokerSyncLifecycleLock { get; } = new();
        public object RiskConversionLock { get; } = new();
        public object StateGate { get; } = new();
        public object FillSnapshotsLock { get; } = new();
        public object ExecutionApplyGate { get; } = new();
        public object ExecutionQueueGate { get; } = new();
        public object StartupExecutionBufferGate { get; } = new();
        public object ContractLock { get; } = new();
        public object brokerSyncLock { get; } = new();
        public object stateLock { get; } = new();
        public object StreamLock { get; } = new();
        public object SeenOrderUpdatesLock { get; } = new();
    }


    /// <summary>
    /// GetActiveSessions treats Stopped, Failed and Error as finished, so a session that is
    /// Stopping still counts as active.
    /// </summary>
    private enum LiveSessionStatus
    {
        Starting,
        WarmingUp,
        Ready,
        Running,
        RemoteRunning,
        Stopping,
        Stopped,
        Failed,
        Error
    }

    /// <summary>A session's share of a broker position, in lots, with its entry price and time.</summary>
    private readonly record struct VirtualAllocation(decimal SignedQuantityLots, decimal EntryPrice, DateTime OpenedAtUtc, string Label);

    /// <summary>
    /// A null level means that level is not set; the two are independent, so a position may have
    /// only a stop loss.
    /// </summary>
    private readonly record struct ProtectionLevels(decimal? StopLoss, decimal? TakeProfit);

    /// <summary>
    /// A record, so two requirement sets with equal flags and levels compare equal, and changes are
    /// made with `with` copies.
    /// </summary>
    private sealed record ProtectionRequirements
    {
        public bool RequiresStopLoss { get; init; }
        public bool RequiresTakeProfit { get; init; }
        public bool IsIntentionallyUnprotected { get; init; }
        public decimal? StopLoss { get; init; }
        public decimal? TakeProfit { get; init; }
    }

    /// <summary>
    /// OrderId is fixed at creation, while the broker-side ids, label and times are settable, so
    /// they can be filled in as the broker reports them.
    /// </summary>
    private sealed class TrackedOrder
    {
        public long OrderId { get; init; }
        public long BrokerOrderId { get; set; }
        public long? CTraderOrderId { get; set; }
        public long? CTraderPositionId { get; set; }
        public long? CTraderTradeId { get; set; }
        public string? BrokerLabel { get; set; }
        public string? Symbol { get; init; }
        public TradeDirection Side { get; init; }
        public DateTime CapturedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    private sealed record LiveStatusSnapshot(string? Status, string? Details, DateTime? FaultAtUtc, DateTime? LastLiveInputAtUtc, bool IsStale);

    /// <summary>
    /// SessionId and StartedAtUtc are read through the live entry on each access, not copied, so
    /// they follow later changes to the session.
    /// </summary>
    private sealed record RiskSnapshot(LiveSessionEntry Session, VirtualAllocation Allocation, bool Marker)
    {
        public string SessionId => Session.Id;
        public DateTime StartedAtUtc => Session.StartedAt;
    }

    /// <summary>
    /// Completion lets whoever queued the execution await the outcome that the consumer reports as
    /// a bool.
    /// </summary>
    private sealed record AuthoritativeExecutionRecord(ProtoOAExecutionEvent Event, DateTime ReceivedAtUtc, TaskCompletionSource<bool> Completion);

    /// <summary>
    /// Applied is optional, so a producer that does not need to wait may pass null.
    /// </summary>
    private sealed record CommandEntry(ProtoOAExecutionEvent Event, long? OwnerLocalOrderId, bool ApplyOwnerState, TaskCompletionSource? Applied);

    private sealed record PendingBarItem(Bar Bar, bool IsPrimary, long SourceSymbolId);

    /// <summary>
    /// The constructor arguments are copied into get-only properties, while the three sets start
    /// empty and are filled afterwards.
    /// </summary>
    private sealed class FlattenTargetGroup(string sessionId, string? symbol, bool canFlatten, bool isRemote)
    {
        /// <summary>A group that the fleet fills by owner, with no session of its own yet.</summary>
        public FlattenTargetGroup() : this(string.Empty, null, true, false)
        {
        }

        public string SessionId { get; } = sessionId;
        public string? Symbol { get; } = symbol;
        public bool CanFlatten { get; } = canFlatten;
        public bool IsRemote { get; } = isRemote;
        public string? Account { get; init; }
        public string? ExecutionOwnerKind { get; init; }
        public string? ExecutionOwnerSessionId { get; init; }
        public bool IncludeSharedOrders { get; init; }
        public HashSet<long> OrderIds { get; } = new();
        public HashSet<long> PositionIds { get; } = new();
        /// <summary>
        /// Ordinal set, so symbols that differ only in case are kept apart.
        /// </summary>
        public HashSet<string> Symbols { get; } = new(StringComparer.Ordinal);
    }

    private sealed class CurrencyGraph
    {
        public DateTime StartUtc { get; set; }
        public List<CurrencyConversionRouteConfig> Routes { get; } = new();
        public List<Tick> SeedQuotes { get; } = new();
        public List<CurrencySource> Sources { get; } = new();
    }

    private sealed class AdditionalInstrument
    {
        public string RequestSymbol { get; init; } = string.Empty;
        public long SymbolId { get; init; }
        public long? BrokerSymbolId { get; init; }
        public Symbol? EngineSymbol { get; set; }
        public LiveSessionEntry? ExecutionView { get; set; }
        /// <summary>
        /// Settable, unlike the session's gates, so the lock object can be replaced; code that
        /// locks it must read the same instance.
        /// </summary>
        public object BarLock { get; set; } = new();
        public Bar? PendingMinuteBar { get; set; }
        public DateTime LastProcessedMinuteBarTimestamp { get; set; }
        public bool DisposeRequested { get; set; }
        public Channel<LiveBrokerMinuteBar>? MinuteBarChannel { get; set; }
        public Task? MarketDataTask { get; set; }
    }

    /// <summary>
    /// OwnerTurn and Settled are get-only and each completes once; RunContinuationsAsynchronously
    /// keeps waiters from running inline on the thread that completes them.
    /// </summary>
    private sealed class PositionProjection
    {
        public string? ProjectionKey { get; init; }
        public string? OwningSessionId { get; init; }
        public string? RunId { get; init; }
        public AuthorityRecoveryState? AuthorityRecovery { get; init; }
        public bool OwnerApplicationEligible { get; set; }
        public bool OwnerApplicationCompleted { get; set; }
        public string? OwnerApplicationFailure { get; set; }
        public TaskCompletionSource<bool> OwnerTurn { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<bool> Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Records the invalidation epoch expected when recovery started, so it can later be compared
    /// with the connection's current epoch.
    /// </summary>
    private sealed record AuthorityRecoveryState(long ExpectedAuthorityInvalidationEpoch, DateTime StartedAtUtc);

    /// <summary>
    /// The epoch and token source are fixed at creation, while Task, Failure and CompletedAtUtc are
    /// filled in as the run goes on.
    /// </summary>
    private sealed record RefreshRun(long AuthorityInvalidationEpoch, CancellationTokenSource Cts)
    {
        public Task? Task { get; set; }
        public Exception? Failure { get; set; }
        public DateTime? CompletedAtUtc { get; set; }
    }

    private sealed record FleetOwnerInfo(string? Kind, string? Name, string? SessionId);

    private sealed record OrderRoute(string? Kind, string? Name, string? SessionId);

    private sealed record ExposureItem(long DealId, long OrderId, string Key, long FilledVolume, decimal Price);

    private readonly record struct SnapshotProtection(decimal? StopLoss, decimal? TakeProfit, bool IsLong);

    internal sealed record SessionWindow(DateTime Start, DateTime End, DateTime? GapStart, DateTime? GapEnd);

    private sealed class SessionEntry
    {
        public DateTime? ObservedAtUtc { get; set; }
        public long SignedVolume { get; set; }
        public string? Source { get; set; }
    }

    private sealed class LiveFlattenStrategyChoice
    {
        public string? SessionId { get; init; }
        public string? StrategyChoice { get; init; }
        public bool CancelStrategyOrders { get; set; }
    }

    private sealed class PositionMeta(string? symbol, string? label, string? comment, string? intent, string? direction, string? instrument)
    {
        public string? Symbol { get; } = symbol;
        public string? Label { get; } = label;
        public string? Comment { get; } = comment;
        public string? Intent { get; } = intent;
        public string? Direction { get; } = direction;
        public string? Instrument { get; } = instrument;
        public long VolumeUnits { get; set; }
        public long NativeQuantity { get; set; }
        public DateTime SubmittedAtUtc { get; set; }
    }

    private sealed class MarketDataSubscription
    {
        public DateTime SubscribedThroughUtc { get; set; }
        public DateTime? SeedThroughUtc { get; set; }
        public ConcurrentQueue<ProtoOASpotEvent> Held { get; } = new();
        /// <summary>
        /// A public field rather than a property, so a counter can be raised atomically with
        /// Interlocked.Increment by reference.
        /// </summary>
        public long OutOfOrderPrints;
        public PendingBarState? UnopenedMinute { get; set; }
        public HashSet<long> SubscribedSymbolIds { get; } = new();
    }

    private sealed partial class CurrencySource
    {
        /// <summary>
        /// One gate per currency source guards Buffering and the Buffered list, which is a plain
        /// List.
        /// </summary>
        public object Gate { get; } = new();
        public long SymbolId { get; init; }
        public ILiveBrokerClient? BrokerClient { get; set; }
        public bool Buffering { get; set; }
        public List<ProtoOASpotEvent> Buffered { get; } = new();
        /// <summary>
        /// Completes once with the first quote; RunContinuationsAsynchronously keeps waiters off
        /// the thread that completes it.
        /// </summary>
        public TaskCompletionSource<Tick> FirstQuote { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTime? LastAppliedAt { get; set; }
        public DateTime? RecoveredThroughUtc { get; set; }
        public Exception? PreparationError { get; set; }
        public TimeSpan MaxAge { get; set; }
    }

    private sealed partial class BarHistoryLoader(LiveTradingService service, LiveSessionEntry session);

    /// <summary>Lots that differ by less than this count as equal (rounding left by contract conversions).</summary>
    private const decimal QuantityMatchTolerance = 0.0000001m;

    private static LiveBrokerQuantityContract GetQuantityContract(LiveSessionEntry session) => session.QuantityContract;

    private static Symbol GetSessionSymbol(LiveSessionEntry session) => session.Symbol;

    /// <summary>
    /// A session with no separate engine symbol uses its instrument symbol.
    /// </summary>
    private static Symbol GetEngineSymbol(LiveSessionEntry session) => session.EngineSymbol ?? session.Symbol;

    /// <summary>
    /// Reads Request without a null check, so Request must already be set; for example "session abc
    /// (EURUSD)".
    /// </summary>
    private static string DescribeSession(LiveSessionEntry session) => $"session {session.Id} ({session.Request.Symbol})";

    /// <summary>
    /// Up to eight decimals with trailing zeros dropped, under the invariant culture: 1.50000 gives
    /// "1.5", and 0.123456789 is rounded to "0.12345679".
    /// </summary>
    private static string FormatLots(decimal lots) => lots.ToString("0.########", CultureInfo.InvariantCulture);

    private static string FormatQuantity(decimal quantity) => quantity.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps every digit and the decimal's own scale, so 1.10500m prints as "1.10500".
    /// </summary>
    private static string FormatPrice(decimal price) => price.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The difference must be strictly below the tolerance: 1.00000005 and 1 match, while 1.0000001
    /// and 1 do not.
    /// </summary>
    private static bool QuantitiesMatch(decimal left, decimal right) => Math.Abs(left - right) < QuantityMatchTolerance;

    /// <summary>
    /// Reads the service's session map lazily, so each enumeration sees the statuses at that
    /// moment.
    /// </summary>
    private IEnumerable<LiveSessionEntry> GetActiveSessions()
        => sessions.Values.Where(session => session.Status is not (LiveSessionStatus.Stopped or LiveSessionStatus.Failed or LiveSessionStatus.Error));

    /// <summary>
    /// Blank or whitespace-only text gives null, and anything else is trimmed: " EURUSD " becomes
    /// "EURUSD".
    /// </summary>
    private static string? NormalizeText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? NormalizeOptionalSymbol(string? symbol) => string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim();

    /// <summary>
    /// Unspecified kind is taken to be UTC already and only relabelled, not shifted; Local is
    /// converted with the machine's time zone.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>A broker's Unix-millisecond timestamp as UTC; null when the broker sent none.</summary>
    private static DateTime? ToUtc(long unixMilliseconds)
        => unixMilliseconds > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime : null;

    /// <summary>
    /// NaN, infinities and magnitudes above decimal.MaxValue are rejected with value left at 0; the
    /// double-to-decimal cast keeps about 15 significant digits.
    /// </summary>
    private static bool TryFinitePrice(double price, out decimal value)
    {
        value = 0m;
        if (!double.IsFinite(price) || Math.Abs(price) > (double)decimal.MaxValue)
            return false;
        value = (decimal)price;
        return true;
    }

    /// <summary>A market-data-only venue carries no account, orders or positions.</summary>
    private static bool IsMarketDataOnlyProvider(string? providerId)
        => TradingVenueIds.TryNormalize(providerId, out var venue) && venue == TradingVenueIds.Massive;

    /// <summary>The first of the names that the algorithm parameters hold as a number.</summary>
    private static bool TryGetDecimalParameter(IReadOnlyDictionary<string, object> parameters, out decimal value, string[] names)
    {
        // Names are tried in order, and a name that is present but not a number does not stop the
        // search: with "abc" under the first name and 2 under the second, the result is 2.
        foreach (var name in names)
        {
            if (parameters.TryGetValue(name, out var raw) && TryConvertParameter(raw, out value))
                return true;
        }

        value = 0m;
        return false;
    }

    private static bool TryGetLongParameter(IReadOnlyDictionary<string, object> parameters, out long value, string[] names)
    {
        foreach (var name in names)
        {
            // Only whole numbers are accepted: 3.0 gives 3, while 2.5 is skipped and the next name
            // is tried.
            if (parameters.TryGetValue(name, out var raw) && TryConvertParameter(raw, out var number) && number == decimal.Truncate(number))
            {
                value = (long)number;
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Only JSON numbers and numeric strings, plain strings and non-bool convertible values
    /// succeed; null, JSON booleans, objects and arrays fall through and return false with value
    /// set to 0.
    /// </summary>
    private static bool TryConvertParameter(object? raw, out decimal value)
    {
        switch (raw)
        {
            case JsonElement { ValueKind: JsonValueKind.Number } element:
                return element.TryGetDecimal(out value);
            case JsonElement { ValueKind: JsonValueKind.String } element:
                // NumberStyles.Number allows a sign, whitespace, a decimal point and thousands
                // separators but no exponent: "1,000.5" gives 1000.5, while "1e3" fails.
                return decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
            case string text:
                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
            // bool is excluded so that true never reads as 1; char and DateTime throw
            // InvalidCastException on this conversion and land in the catch.
            case IConvertible convertible and not bool:
                try
                {
                    value = convertible.ToDecimal(CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    // Leaves the switch and falls to the shared failure return below.
                    break;
                }
        }

        value = 0m;
        return false;
    }

    /// <summary>How a session's orders are carried out (CurrentMode); no value is named.</summary>
    private enum ExecutionMode
    {
    }

    /// <summary>The last broker observation a session caches; nothing reads into it.</summary>
    private sealed class ObservationCache
    {
    }

    /// <summary>The venue state kept per connection options; nothing reads into it.</summary>
    private sealed class MarketContext
    {
    }

    /// <summary>One spot on a session owner's graph spot channel: the feed session it came from and the spot.</summary>
    private sealed record ControlItem(LiveSessionEntry Feed, ProtoOASpotEvent Spot);

    /// <summary>A pending order that a position lookup resolves; nothing reads into it.</summary>
    private sealed class PendingOrderEntry
    {
        /// <summary>The broker position the order opened or works on; null until the broker names it.</summary>
        public long? BrokerPositionId { get; set; }

        /// <summary>Completed with the execution event that settles the order.</summary>
        public TaskCompletionSource<ProtoOAExecutionEvent> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>A position as it stood when snapshotted; nothing reads into it.</summary>
    private sealed class PositionSnapshot
    {
    }

    /// <summary>The protective orders placed for a position; nothing reads into it.</summary>
    private sealed class ProtectionOrderRecord
    {
    }

    /// <summary>
    /// Runs a session's manual commands one at a time, in the order they were queued: each
    /// command's completion or failure callback runs before the next starts, and a
    /// command whose token is cancelled before its turn is skipped.
    /// </summary>
    private sealed class ManualCommandQueue
    {
        private readonly object gate = new();
        private Task tail = Task.CompletedTask;
        private int pendingCount;

        /// <summary>
        /// Counts commands that are queued or still running; it is raised before a command is
        /// chained and lowered in its finally block.
        /// </summary>
        public int PendingCount => Volatile.Read(ref pendingCount);

        public Task Enqueue(CancellationToken cancellationToken, Func<Task> run, Action completed, Action<Exception> failed)
            => Run(cancellationToken, run, completed, failed);

        public Task Run(CancellationToken cancellationToken, Func<Task> run, Action completed, Action<Exception> failed)
        {
            Interlocked.Increment(ref pendingCount);
            lock (gate)
            {
                // ContinueWith with no options runs whatever the previous command's outcome was,
                // and Unwrap makes the new tail stand for the whole async body, so the next
                // command waits until this one finishes, not just until it starts.
                tail = tail.ContinueWith(async _ =>
                {
                    try
                    {
                        // A cancelled token raises OperationCanceledException here, which the
                        // catch passes to the failure callback, so the command body never runs.
                        cancellationToken.ThrowIfCancellationRequested();
                        await run().ConfigureAwait(false);
                        completed();
                    }
                    catch (Exception ex)
                    {
                        // Every exception from the command or its completion callback is handed to
                        // the callback and not rethrown, so the tail task does not fault because
                        // of them.
                        failed(ex);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref pendingCount);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
                return tail;
            }
        }
    }

    /// <summary>
    /// The first start check: a session names its strategy (Algorithm) unless its
    /// kind says what it runs.
    /// </summary>
    private static void ValidateRequestedSessionShape(LiveSessionStartRequest request)
    {
        // Both blank or whitespace-only counts as missing; one of the two is enough.
        if (string.IsNullOrWhiteSpace(request.Algorithm) && string.IsNullOrWhiteSpace(request.SessionKind))
            throw new InvalidOperationException("A live session needs a strategy (Algorithm) or a session kind.");
    }

    /// <summary>The request's text field of this name must not be blank.</summary>
    private static void ValidateRequestField(LiveSessionStartRequest request, string fieldName)
    {
        // The field name is trimmed and matched without regard to case, so "symbol" finds Symbol;
        // a name matching no public instance property, or a property whose value is not a string,
        // is also reported as required.
        var property = typeof(LiveSessionStartRequest).GetProperty(fieldName.Trim(),
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        if (property is null || string.IsNullOrWhiteSpace(property.GetValue(request) as string))
            throw new InvalidOperationException($"{fieldName} is required.");
    }

    /// <summary>A starting cash must be positive; none given checks nothing and counts as zero.</summary>
    private static decimal ValidateStartingCash(decimal? startingCash)
    {
        // A null input returns 0 without a check, while an explicit 0 or a negative amount throws;
        // 1000 is returned unchanged.
        if (startingCash is not { } cash)
            return 0m;
        if (cash <= 0m)
            throw new InvalidOperationException("The starting cash must be positive, not " + cash.ToString(CultureInfo.InvariantCulture) + ".");
        return cash;
    }

    /// <summary>A sizing currency is a three-letter ISO code.</summary>
    private static void ValidateLiveSizingCurrency(string? currency)
    {
        // Null fails the length pattern and throws; letters of either case pass, so "usd" is
        // accepted, while "US1" or "USDT" throw.
        if (currency is not { Length: 3 } || !currency.All(char.IsAsciiLetter))
            throw new InvalidOperationException($"The sizing currency '{currency}' is not a three-letter currency code.");
    }

    /// <summary>An additional symbol holds no whitespace or control characters.</summary>
    private static void ValidateAdditionalSymbol(string symbol)
    {
        // Any whitespace or control character anywhere rejects the symbol, so "EUR USD" throws.
        if (symbol.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new InvalidOperationException($"The additional symbol '{symbol}' is not a symbol.");
    }

    /// <summary>A copy of the simulated venue's options, so a session's copy never changes the caller's.</summary>
    private static SimulationVenueOptions? CloneSimulation(SimulationVenueOptions? options)
        => options is null ? null : WelvoroJsonSerializer.Deserialize<SimulationVenueOptions>(WelvoroJsonSerializer.Serialize(options, WelvoroJsonSerializer.Options), WelvoroJsonSerializer.Options);

    /// <summary>The venue the session's orders go to: the given venue, else the request's broker venue or broker.</summary>
    private static string ResolveExecutionVenueId(LiveSessionStartRequest request, LiveVenueConnectionOptions? executionVenue)
        => TradingVenueIds.Normalize(executionVenue?.ProviderId ?? request.BrokerVenueOptions?.ProviderId ?? request.BrokerId);

    /// <summary>The part of a session's identity that a JSON value belongs to when it is fingerprinted.</summary>
    private enum StrategyIdentityScope
    {
        /// <summary>
        /// Other is the first member, so a default value of this enum is Other.
        /// </summary>
        Other,
        Request,
        VenueOptions,
        CurrencyRoute,
        GraphDefinition
    }

    private enum PendingOrderBrokerState
    {
        /// <summary>
        /// Unread is the first member, so a default value of this enum reads as Unread.
        /// </summary>
        Unread,
        AwaitingPrice,
        NotFilled,
        Resolved
    }

    private enum WashTradeOrderShape
    {
        Market,
        Limit,
        Stop,
        StopLimit
    }

    private enum ExitCoverage
    {
        Covered,
        NotCovered,
        CannotJudge
    }

    private enum LivePortfolioStatus
    {
        Pending,
        Running,
        Degraded,
        Failed,
        Stopped
    }

    /// <summary>A live portfolio: its start request and the sessions it started, in request order.</summary>
    private sealed class PortfolioRun
    {
        /// <summary>
        /// Empty until set by the creator; SessionIds is get-only and keeps the order in which
        /// sessions are added.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public LivePortfolioStartRequest Request { get; set; } = null!;
        public List<string> SessionIds { get; } = new();
        public LivePortfolioStatus Status { get; set; }
        public string? Error { get; set; }
        public DateTime StartedAtUtc { get; init; }
    }

    /// <summary>
    /// Unlike GetActiveSessions, includes stopped, failed and errored sessions.
    /// </summary>
    private IEnumerable<LiveSessionEntry> GetAllSessions() => sessions.Values;

    private static bool IsSessionStopping(LiveSessionEntry session) => session.IsStopping;

    private static bool IsSimulationSession(LiveSessionEntry session) => session.IsSimulation;

    /// <summary>
    /// Ordinal match with the current localized faulted text, so it only recognises a status that
    /// was written from the same message.
    /// </summary>
    private static bool IsFaultedInputStatus(string? status)
        => string.Equals(status, Localization.Messages.LiveInputFaultedStatus(), StringComparison.Ordinal);

    private static Timeframe ParseResolution(string value) => Timeframe.Parse(value);

    /// <summary>
    /// Blank input gives null instead of reaching Timeframe.Parse.
    /// </summary>
    private static Timeframe? NormalizeResolution(string? value) => string.IsNullOrWhiteSpace(value) ? null : Timeframe.Parse(value);

    /// <summary>
    /// StopLossTakeProfit counts as a Stop shape, and every type not listed, market orders
    /// included, counts as Market.
    /// </summary>
    private static WashTradeOrderShape GetWashTradeOrderShape(ProtoOAOrderType orderType) => orderType switch
    {
        ProtoOAOrderType.Limit => WashTradeOrderShape.Limit,
        ProtoOAOrderType.StopLimit => WashTradeOrderShape.StopLimit,
        ProtoOAOrderType.Stop or ProtoOAOrderType.StopLossTakeProfit => WashTradeOrderShape.Stop,
        _ => WashTradeOrderShape.Market
    };

    /// <summary>An order the broker has accepted and not yet filled, cancelled, expired or rejected.</summary>
    private static bool IsOpenOrder(ProtoOAOrder order) => order.OrderStatus == ProtoOAOrderStatus.OrderStatusAccepted;

    /// <summary>The session's broker (execution) venue options.</summary>
    private static LiveVenueConnectionOptions GetVenueOptions(LiveSessionEntry session)
        => session.BrokerVenueOptions ?? session.Request.BrokerVenueOptions!;

    /// <summary>The venue the session's bars come from: its data feed, else its broker.</summary>
    private static LiveVenueConnectionOptions GetInstanceRuntimeVenueOptions(LiveSessionEntry session)
        => session.DataFeedVenueOptions ?? GetVenueOptions(session);

    /// <summary>The venue the session's history comes from: its historical venue, else its data feed.</summary>
    private static LiveVenueConnectionOptions GetHistoricalVenueOptions(LiveSessionEntry session)
        => session.HistoricalDataVenueOptions ?? GetInstanceRuntimeVenueOptions(session);


    /// <summary>The start of the bar of this timeframe that holds the time.</summary>
    private static DateTime AlignToBarStart(Timeframe timeframe, DateTime time) => timeframe.Unit switch
    {
        Timeframe.TimeframeUnit.Tick => time,
        Timeframe.TimeframeUnit.Day => time.Date,
        Timeframe.TimeframeUnit.Week => time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7)),
        Timeframe.TimeframeUnit.Month => new DateTime(time.Year, time.Month, 1, 0, 0, 0, time.Kind),
        _ => new DateTime(time.Ticks - time.Ticks % timeframe.ToTimeSpan().Ticks, time.Kind)
    };

    /// <summary>The start of the minute bar that holds the time.</summary>
    private static DateTime AlignToBarStart(DateTime time) => AlignToBarStart(Timeframe.Minute, time);

    /// <summary>
    /// Gives the same result as the one-argument AlignToBarStart: for example 10:37:45 becomes
    /// 10:37:00, and the DateTime kind is kept.
    /// </summary>
    private static DateTime AlignTime(DateTime time) => AlignToBarStart(Timeframe.Minute, time);
}
