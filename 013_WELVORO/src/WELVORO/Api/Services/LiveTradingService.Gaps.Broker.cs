/*
 * Adds a chart state and a map of pending broker closes to each session entry, and gives
 * PositionKey, the per-broker connection state, named properties that mostly forward to its
 * backing fields. Sessions are tied to a connection when the session's SharedBrokerKey equals the
 * connection's Key under an ordinal comparison. The helpers then narrow the active sessions by
 * broker symbol id or by ticker, and read per-position unrealized PnL from the connection's cache.
 * The two small records keep a trading-hours answer together with the UTC time until which it may
 * be reused.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Algorithms;
using WELVORO.Api.Models;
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
    // The session entry's chart session and its pending broker closes.
    private sealed partial class LiveSessionEntry
    {
        /// <summary>
        /// Get-only and created with the entry, so every reader sees the same chart state object
        /// for the whole life of the entry.
        /// </summary>
        public ChartSessionState ChartSession { get; } = new();
        /// <summary>
        /// Get-only, so entries are added and removed concurrently but the map itself is never
        /// replaced.
        /// </summary>
        public ConcurrentDictionary<long, PendingBrokerClose> PendingBrokerCloses { get; } = new();
    }

    /// <summary>
    /// The broker connection state under the names the service reads it by.
    /// </summary>
    private sealed partial class PositionKey
    {
        public string Key { get => key; set => key = value; }
        public ILiveBrokerClient BrokerClient { get => brokerClient; set => brokerClient = value; }
        public string ProviderId => providerId;
        /// <summary>
        /// Code that waits on recovery awaits this source's task, and whoever completes it hands
        /// the waiters a long value.
        /// </summary>
        public TaskCompletionSource<long> RecoveryReady => recoveryReadySource;
        public ProtoOAReconcileRes? LastReconcile { get => reconcileResponse; set => reconcileResponse = value!; }
        public AuthoritativeBrokerAccountCoordinator? AuthoritativeAccountCoordinator { get => coordinator; set => coordinator = value!; }
        public Channel<AuthoritativeExecutionRecord>? AuthoritativeExecutions => commandChannel;
        public Exception? AuthoritativeAccountFault { get => fault; set => fault = value!; }
        public PositionAccountMetadata? PositionAccountMetadata { get => connectionKey; set => connectionKey = value!; }
        public RefreshRun? DisplayRefresh { get => sessionState; set => sessionState = value!; }
        public AuthorityRecoveryState? ActiveExplicitAuthorityRecovery { get => closeReason; set => closeReason = value; }
        public EventHandler<LiveBrokerPositionUnrealizedPnl>? PositionUnrealizedPnlPushHandler { get => pnlHandler; set => pnlHandler = value!; }
        /// <summary>
        /// A semaphore and not a lock statement, so the holder can await between acquiring and
        /// releasing it.
        /// </summary>
        public SemaphoreSlim PositionSpotSubscriptionGate => subscribeLock;
        public ConcurrentDictionary<long, string> SymbolNames => symbolsById;
        public ConcurrentDictionary<long, int> SymbolDigits => digitsById;
        public ConcurrentDictionary<long, LiveBrokerQuantityContract> QuantityContracts => quantityByPosition;
        public ConcurrentDictionary<long, LiveBrokerPriceContract> PriceContracts => pricesByPosition;
        public ConcurrentDictionary<long, LiveBrokerPositionUnrealizedPnl> LatestPositionUnrealizedPnl => pnlByPosition;
        /// <summary>
        /// Plain lists and a plain queue, not concurrent collections, so threads that touch them
        /// must be serialised by the caller.
        /// </summary>
        public List<ProtoOAExecutionEvent> PendingOpenOrderExecutions => executionBuffer;
        public List<ProtoOAExecutionEvent> PendingPositionExecutions => pendingExecutions;
        public Queue<PositionProjection> PositionProjections => workItems;
        /// <summary>
        /// Settable so a holder can put in a fresh source after cancelling the old one; the
        /// initialiser keeps it non-null from the start.
        /// </summary>
        public CancellationTokenSource MutationAuthorityCts { get; set; } = new();
        public CancellationTokenSource PollCts { get; set; } = new();
        public Task? PositionUnrealizedPnlPollTask { get; set; }
        public string? AccountCurrency { get; set; }
        public bool Monitored { get; set; }
        public bool RetainedForOpenPositions { get; set; }
        public bool UsesEventDrivenOrderState { get; set; }
        public bool OpenOrderStateSeeded { get; set; }
        public bool PositionStateSeeded { get; set; }
        public bool PositionProjectionInFlight { get; set; }
        public bool VirtualAllocationValidationPending { get; set; }
        public bool AuthorityInvalidated { get; set; }
        /// <summary>
        /// The authority epochs are plain longs that the recovery and refresh records copy when
        /// they start, so later code can compare the copied value with the current one.
        /// </summary>
        public long AuthorityInvalidationEpoch { get; set; }
        public long LastReconcileAuthorityEpoch { get; set; }
        public long MutationAuthorityEpoch { get; set; }
        public long OpenOrderEventRevision { get; set; }
        public long RecoveryEpoch { get; set; }
        public long RecoveredTransportGeneration { get; set; }
        public DateTime? LastReconcileStartedAtUtc { get; set; }
        public DateTime? LastReconcileAtUtc { get; set; }
        public DateTime? LastReconcileRequestCompletedAtUtc { get; set; }
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate it without a null check before the
        /// first reconcile fills it.
        /// </summary>
        public long[] OpenBrokerPositionIds { get; set; } = [];
        public HashSet<long> PositionSpotSymbolIds { get; } = new();
        public ConcurrentDictionary<long, ProtoOASpotEvent> LatestPositionSpotsBySymbol => spotEvents;
        public ConcurrentDictionary<long, ProtoOAPosition> AccountPositionsBySymbol { get; } = new();
        public ConcurrentDictionary<long, decimal> AccountNetBySymbol { get; } = new();
        public ConcurrentDictionary<long, decimal> ExternalPositionBaselinesBySymbol { get; } = new();
        public ConcurrentDictionary<long, DateTime> RestingFillAwaitedSinceUtcBySymbol { get; } = new();
        public ConcurrentDictionary<long, DateTime> LastAccountFillAtUtcBySymbol { get; } = new();
        /// <summary>
        /// Currency keys compare case-insensitively, so "USD" and "usd" address the same rate.
        /// </summary>
        public ConcurrentDictionary<string, decimal> AccountConversionRates { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<long, string>? BrokerPositionOwners { get; set; }
    }

    /// <summary>
    /// Ordinal comparison: keys that differ only in case name different connections.
    /// </summary>
    private static bool IsBoundToSharedBroker(LiveSessionEntry session, PositionKey state)
        => string.Equals(session.SharedBrokerKey, state.Key, StringComparison.Ordinal);

    /// <summary>
    /// Built on GetActiveSessions, so stopped, failed and errored sessions never match; the filter
    /// runs again on each enumeration, so later status changes are seen.
    /// </summary>
    private IEnumerable<LiveSessionEntry> GetSessionsForSymbol(PositionKey state, long brokerSymbolId)
        => GetActiveSessions().Where(session => IsBoundToSharedBroker(session, state) && session.BrokerSymbolId == brokerSymbolId);

    /// <summary>
    /// Unlike the broker key, the ticker match ignores case, so "eurusd" finds a session on
    /// "EURUSD".
    /// </summary>
    private IEnumerable<LiveSessionEntry> GetSessionsForSymbol(PositionKey state, string symbol)
        => GetActiveSessions().Where(session => IsBoundToSharedBroker(session, state)
            && string.Equals(session.Symbol.Ticker, symbol, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null rather than zero when nothing is cached for the position, so callers can tell
    /// an unknown PnL from a flat one.
    /// </summary>
    private static decimal? GetCachedUnrealizedPnl(PositionKey state, long positionId)
        => state.LatestPositionUnrealizedPnl.TryGetValue(positionId, out var pnl) ? pnl.NetUnrealizedPnl : null;

    /// <summary>
    /// Null whenever BuildAccountKey yields null for the session.
    /// </summary>
    private string? GetAccountKey(LiveSessionEntry session) => BuildAccountKey(session)?.Key;

    /// <summary>Venue options reduced to their connection key after normalization; null for none.</summary>
    private static string? NormalizeVenueOptions(LiveVenueConnectionOptions? options)
        => options is null ? null : BuildCacheKey(options.Normalize());

    // Types of the service's fields; those that nothing reads into stay empty.

    /// <summary>A schedule's market state, reused until it expires or the schedule changes.</summary>
    private sealed record CachedMarketState(WELVORO.Api.Services.Instruments.TradingHoursMarketState State, DateTime ValidUntilUtc);

    /// <summary>Whether a schedule's market is open, reused until it expires.</summary>
    private sealed record CachedOpenState(bool IsOpen, DateTime ValidUntilUtc);

    /// <summary>An account's start prices (accountStartPrices).</summary>
    private sealed class AccountStartPrice
    {
    }

    /// <summary>An account's last failure (accountFailures).</summary>
    private sealed class AccountFailure
    {
        /// <summary>Why the account's sessions are blocked (shown in the session's status).</summary>
        public string? Reason { get; init; }
    }

    /// <summary>A broker's reconnect state (reconnectStates).</summary>
    private sealed class BrokerRecord
    {
    }

    /// <summary>The simulation state that flows with a call (SimulationStateLocal).</summary>
    private sealed class SimulationScope
    {
    }

    /// <summary>A symbol's subscription state per broker client (PerAccountSymbolCache).</summary>
    private sealed class ClientSubscriptionState
    {
    }

    /// <summary>An account's state in a broker connection (stateByAccount).</summary>
    private sealed class AccountState
    {
    }

    /// <summary>The background work of a session entry.</summary>
    private sealed class TaskRunner
    {
    }

    /// <summary>What a session's bar history loader covers for the warm-up.</summary>
    private interface IWarmupCoverage
    {
    }
}
