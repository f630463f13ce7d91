/*
 * Holds the mutable state of one live trading session as fields of the nested session entry, and
 * declares two records: one for a position submitted to the broker and one for a position's
 * account metadata. The file contains no logic, and every field gets an initializer, so no
 * collection, signal or string starts out null. ConcurrentDictionary fields can be read and
 * written from several threads without an outside lock. The plain Dictionary, List, Queue and
 * HashSet fields are not thread-safe on their own, and the file declares many separate lock
 * objects and semaphores beside them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using WELVORO.Api.Services.Notifications;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Models;
using WELVORO.CTrader;
using WELVORO.Core.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Engine.Execution;
using WELVORO.Engine.Native;
using Analytics.Series;
using Backtesting;
using Bar = WELVORO.Core.Models.Bar;
using TradeDirection = WELVORO.Core.Models.TradeDirection;
using OrderManager = WELVORO.Engine.Execution.OrderManager;
using NativePriceGrid = WELVORO.Engine.Native.NativePriceGrid;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private sealed partial class LiveSessionEntry
    {
        private readonly object _lifecycleLock = new();
        /// <summary>
        /// RunContinuationsAsynchronously makes code awaiting this signal resume on the thread pool
        /// instead of inline inside SetResult, so a thread completing it while holding a lock does
        /// not run awaiters under that lock. Like the other non-generic signals here, it completes
        /// only once: a second SetResult throws, while TrySetResult returns false.
        /// </summary>
        private readonly TaskCompletionSource _startedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Ordinal comparison is case-sensitive and culture-independent, so the keys "EURUSD" and
        /// "eurusd" would be two separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, LiveSessionEntry> _childSessionsByKey = new(StringComparer.Ordinal);
        /// <summary>
        /// The tuple key combines the client's equality, which is reference identity unless the
        /// implementation overrides Equals, with the account id, so one client serving two accounts
        /// yields two entries.
        /// </summary>
        private readonly ConcurrentDictionary<(ILiveBrokerClient Client, long AccountId), ClientSession> _clientSessions = new();
        /// <summary>
        /// Not readonly, so the whole map can be swapped for a new instance rather than edited in
        /// place.
        /// </summary>
        private Dictionary<string, LiveSessionEntry> _sessionsBySymbol = new(StringComparer.Ordinal);
        private Dictionary<string, LiveSessionEntry> _sessionsByInstrument = new(StringComparer.Ordinal);
        private readonly List<LiveSessionEntry> _linkedSessions = new();
        /// <summary>
        /// Starts as the shared empty array so readers see an empty list, not null, until a new
        /// list is assigned to the field.
        /// </summary>
        private IReadOnlyList<UnavailableChartIndicatorDto> _latestUnavailableChartIndicators = Array.Empty<UnavailableChartIndicatorDto>();
        private IReadOnlyList<OrderManager.ExecutionAccountSnapshot> _executionAccounts = Array.Empty<OrderManager.ExecutionAccountSnapshot>();
        private readonly ConcurrentDictionary<ILiveBrokerClient, LiveSessionEntry> _sessionsByClient = new();
        /// <summary>
        /// Keyed by client instance, with an int count per client.
        /// </summary>
        private readonly ConcurrentDictionary<ILiveBrokerClient, int> _clientReferenceCounts = new();
        private readonly List<ControlItem> _controlItems = new();
        private readonly ConcurrentDictionary<ILiveBrokerClient, DateTime> _clientLastSeenUtc = new();
        private readonly TaskCompletionSource _historyLoadedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _readySignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Both bar lists start as shared empty arrays and are replaced by assignment, since the
        /// fields are not readonly.
        /// </summary>
        private IReadOnlyList<Bar> _allBars = Array.Empty<Bar>();
        private IReadOnlyList<Bar> _triggerBars = Array.Empty<Bar>();
        private readonly object _barsLock = new();
        private readonly object _statusLock = new();
        private string _latestGraphCacheKey = string.Empty;
        /// <summary>
        /// Public lock object, so code outside this class can lock on the entry's shared state.
        /// </summary>
        public readonly object SyncRoot = new();
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any background work is
        /// assigned returns at once.
        /// </summary>
        public Task BackgroundTask = Task.CompletedTask;
        /// <summary>
        /// Maps one long id to a long value.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _positionVersions = new();
        private readonly ConcurrentDictionary<long, PendingBrokerClose> _pendingBrokerCloses = new();
        /// <summary>
        /// Declared as IReadOnlySet, so holders of the reference cannot add or remove ids; changing
        /// the contents means assigning a new set.
        /// </summary>
        private IReadOnlySet<long> _openPositionIds = new HashSet<long>();
        private readonly ConcurrentDictionary<long, ProtoOADeal> _dealsById = new();
        /// <summary>
        /// The byte value carries nothing, so this map serves only as a concurrent set of deal ids;
        /// TryAdd returns false when an id is already present. The other long-to-byte maps in this
        /// class follow the same pattern.
        /// </summary>
        private readonly ConcurrentDictionary<long, byte> _appliedDealIds = new();
        private readonly ConcurrentDictionary<long, DateTime> _dealSeenAtUtc = new();
        private readonly ConcurrentDictionary<long, byte> _reflectedDealIds = new();
        private readonly ConcurrentDictionary<long, string> _dealComments = new();
        /// <summary>
        /// Each deal id maps to an array of long order ids.
        /// </summary>
        private readonly ConcurrentDictionary<long, long[]> _dealOrderIds = new();
        public readonly object PositionsLock = new();
        /// <summary>
        /// Generic signal that completes at most once with a bool result, resuming awaiters
        /// asynchronously for the same reason as the start signal.
        /// </summary>
        private readonly TaskCompletionSource<bool> _reconcileCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object _executionQueueLock = new();
        /// <summary>
        /// A plain Queue, not safe for concurrent use by itself.
        /// </summary>
        private readonly Queue<ProtoOAExecutionEvent> _bufferedExecutions = new();
        private readonly object _spotLock = new();
        private readonly object _pendingBarsLock = new();
        private readonly object _heldSpotsLock = new();
        private readonly List<PendingBarItem> _pendingBars = new();
        private readonly Queue<ProtoOASpotEvent> _bufferedSpots = new();
        /// <summary>
        /// One queue of spot events per symbol id, inside a plain Dictionary, which is not safe for
        /// concurrent writes.
        /// </summary>
        private readonly Dictionary<long, Queue<ProtoOASpotEvent>> _heldSpotsBySymbolId = new();
        /// <summary>
        /// Unlike the other signals this field is not readonly: a TaskCompletionSource can complete
        /// only once, so a repeatable change signal needs a fresh instance assigned after each
        /// completion.
        /// </summary>
        private TaskCompletionSource _triggerBarsChangedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<Bar> _liveBars = new();
        private readonly TaskCompletionSource<bool> _brokerRecoveryCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _authorityRecoveryCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly object ActionExecutionLock = new();
        /// <summary>
        /// A SemaphoreSlim with initial and maximum count 1 admits one holder at a time and, unlike
        /// lock, can be awaited with WaitAsync across an await. Releasing it while it is free
        /// throws SemaphoreFullException.
        /// </summary>
        public readonly SemaphoreSlim ActionExecutionGate = new(1, 1);
        private readonly ChartSessionState _chartSession = new();
        private readonly TaskRunner _taskRunner = new();
        public readonly ConcurrentDictionary<long, byte> LoadedTargetIds = new();
        public readonly ConcurrentDictionary<long, byte> CoveredTargetIds = new();
        public readonly ConcurrentDictionary<long, (int DefinitionId, decimal Value)> ProcessedClosedCandleByTargetId = new();
        private string _lastStatusFingerprint = string.Empty;
        public readonly ConcurrentDictionary<long, ProtoOAExecutionEvent> PendingExecutionsByOrderId = new();
        private List<LiveSessionActionButtonDto> _latestSessionActionButtons = new();
        /// <summary>
        /// Three more single-holder async gates, each with the same one-at-a-time rule.
        /// </summary>
        public readonly SemaphoreSlim CreateExecutionBuildGate = new(1, 1);
        public readonly SemaphoreSlim UpdateOrderDispatchGate = new(1, 1);
        public readonly SemaphoreSlim UpdateStateGate = new(1, 1);
        public readonly object CommandQueueLock = new();
        /// <summary>
        /// Public plain queue of command entries, not thread-safe on its own.
        /// </summary>
        public readonly Queue<CommandEntry> CommandQueue = new();
        public readonly object OrderLedgerLock = new();
        public readonly object TradeLedgerLock = new();
        private readonly object _ledgerSnapshotLock = new();
        /// <summary>
        /// Five PositionDictionary instances, two for live orders, one for live positions, one for
        /// recently closed live positions and one for live trades.
        /// </summary>
        public readonly PositionDictionary<LiveOrderDto> LiveOrders = new();
        public readonly PositionDictionary<LiveLocalOrderDto> LiveLocalOrders = new();
        public readonly PositionDictionary<LivePositionDto> LivePositions = new();
        public readonly PositionDictionary<LivePositionDto> RecentClosedLivePositions = new();
        public readonly PositionDictionary<LiveTradeDto> LiveTrades = new();
        public readonly ConcurrentDictionary<long, byte> ProcessingTargetIds = new();
        public readonly ConcurrentDictionary<long, byte> ActiveOrderTargetIds = new();
        public readonly ConcurrentDictionary<long, byte> SubmittingOrderTargetIds = new();
        /// <summary>
        /// OrdinalIgnoreCase makes external position keys that differ only in letter case collide
        /// on one entry.
        /// </summary>
        public readonly ConcurrentDictionary<string, (long TargetId, TradeDirection Direction)> LockedTargetDirectionByExternalPositionKey = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<long, TrackedOrder> TrackedOrdersByOrderId = new();
        public readonly ConcurrentDictionary<long, LiveBrokerOwnedPositionReductionRequest> ActivePositionReductionRequests = new();
        public readonly ConcurrentDictionary<long, long> ManualLiveTradeIdsByPositionId = new();
        public readonly ConcurrentDictionary<long, byte> ManagedExitPositionIds = new();
        public readonly ConcurrentDictionary<long, byte> RunningPositionIds = new();
        public readonly object ExactRunningPositionRefreshLock = new();
        public readonly ConcurrentDictionary<long, byte> QueuedRunningPositionIds = new();
        /// <summary>
        /// Each queued item pairs a position id with a position version.
        /// </summary>
        public readonly Queue<(long PositionId, long PositionVersion)> ExactRunningPositionRefreshQueue = new();
        public readonly object ExecutionCompletenessLock = new();
        public readonly object BrokerSessionsLock = new();
        public readonly Dictionary<long, BrokerSession> BrokerSessionsByAccountId = new();
        /// <summary>
        /// Maps each target id to a HashSet of long values, and neither collection is thread-safe.
        /// </summary>
        public readonly Dictionary<long, HashSet<long>> ProcessedTriggerBarTicksByTargetId = new();
        public readonly ConcurrentDictionary<long, decimal> LastPriceByTargetId = new();
        public readonly Queue<long> AutoTradeOrderAttemptTargetIds = new();
        /// <summary>
        /// Starts as the uppercase hexadecimal SHA-256 digest of an empty byte array, a
        /// 64-character string computed separately for each instance at construction.
        /// </summary>
        public string OrphanStateFingerprint = Convert.ToHexString(SHA256.HashData(Array.Empty<byte>()));
        public readonly Dictionary<long, PendingOrder> PendingOrdersByTargetId = new();
        public readonly Queue<long> PendingOrderTargetIds = new();
        public readonly Dictionary<long, ExposureItem> ExposureItemsByTargetId = new();
        public readonly object ExposureLock = new();
        public readonly ConcurrentDictionary<long, byte> ResumablePositionIds = new();
        /// <summary>
        /// The tuple elements are unnamed, so they are read as Item1 (int) and Item2 (long).
        /// </summary>
        public readonly ConcurrentDictionary<long, (int, long)> PositionProgressById = new();
        public readonly ConcurrentDictionary<long, decimal> RequestedProtectiveStopPrices = new();
        public readonly ConcurrentDictionary<long, long> PositionVersionsById = new();
        public readonly ConcurrentDictionary<string, byte> SubmittedLiveExecutionRequestIds = new(StringComparer.Ordinal);
        public readonly ConcurrentDictionary<long, PendingOrderEntry> PendingOrderEntries = new();
        /// <summary>
        /// Also case-insensitive: external keys differing only in case map to the same position id.
        /// </summary>
        public readonly ConcurrentDictionary<string, long> PositionIdsByExternalKey = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<long, ProtectionOrderRecord> ProtectionOrdersByPositionId = new();
        public readonly ConcurrentDictionary<long, ProtectionLevels> ProtectionLevelsByPositionId = new();
        public readonly ConcurrentDictionary<long, ProtectionRequirements> PreparedProtectionRequirements = new();
        public readonly ConcurrentDictionary<long, ProtectionRequirements> AppliedProtectionRequirements = new();
        /// <summary>
        /// Keyed by execution request id with ordinal, case-sensitive matching, unlike the
        /// case-insensitive external-key maps.
        /// </summary>
        public readonly ConcurrentDictionary<string, ProtectionRequirements> ProtectionRequirementsByExecutionRequestId = new(StringComparer.Ordinal);
        public readonly ConcurrentDictionary<long, byte> PositionProtectionSyncIds = new();
        public readonly ConcurrentDictionary<long, int> PositionProtectionSyncAttemptCounts = new();
        public readonly ConcurrentDictionary<long, string> PositionProtectionSyncReasons = new();
        public readonly ConcurrentDictionary<long, int> PositionProtectionSyncExecutionCounts = new();
        public readonly ConcurrentDictionary<long, ProtectionUpdateFailure> ProtectionUpdateFailures = new();
        public readonly ConcurrentDictionary<string, ProtectionUpdateFailure> ProtectionUpdateFailuresByExecutionRequestId = new(StringComparer.Ordinal);
        public readonly ConcurrentDictionary<long, PendingAccountEntry> PendingAccountEntries = new();
        public readonly ConcurrentDictionary<long, DateTime> ProtectionFailureLoggedAtByPositionId = new();
        public readonly ConcurrentDictionary<long, byte> ExternalActivityPositionIds = new();
        public readonly ConcurrentDictionary<long, string> LastClosedPositionSignatureByPositionId = new();
        public readonly ConcurrentDictionary<long, int> ConsecutiveExternalTradingActivityByPositionId = new();
        public readonly ConcurrentDictionary<long, LiveBrokerQuantityContract> QuantityContractsBySymbolId = new();
        public readonly ConcurrentDictionary<long, LiveBrokerPriceContract> PriceContractsBySymbolId = new();
        public readonly ConcurrentDictionary<long, NativePriceGrid> RuntimePriceGridsByTargetId = new();
        public readonly ConcurrentDictionary<long, BrokerPosition> SubmittedBrokerPositions = new();
        public readonly ConcurrentDictionary<long, RequestScope> RequestScopesByTargetId = new();
        public readonly ConcurrentDictionary<string, ApprovalRecord> ApprovalsByRequestId = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A readonly record struct is an immutable value type with equality over all seven members, so
    /// two submissions with the same instrument, direction, quantity, prices, timestamp and intent
    /// compare equal. Target price and stop loss are nullable and may be absent.
    /// </summary>
    private readonly record struct BrokerPosition(
        string Instrument,
        string Direction,
        decimal NativeQuantity,
        decimal? TargetPrice,
        decimal? StopLoss,
        DateTime SubmittedAtUtc,
        string Intent);

    /// <summary>
    /// A sealed record is a reference type whose equality compares all eight members. The
    /// VenueOptions member uses its own type's Equals, and ProfileId and CredentialCacheAccountId
    /// may be null.
    /// </summary>
    private sealed record PositionAccountMetadata(
        string ScopeId,
        string AccountKey,
        bool IsDemo,
        string ProviderId,
        string Identifier,
        string? ProfileId,
        LiveVenueConnectionOptions VenueOptions,
        long? CredentialCacheAccountId);
}
