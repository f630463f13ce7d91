using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Api.Services;

/// <summary>
/// Quotes, data loaders, broker sync status and reconcile, the spot fan-out and the ledger, order
/// errors and pending orders, and spot and minute-bar routing.
/// </summary>
public sealed partial class LiveTradingService
{
    // ---- quotes ----

    /// <summary>A buy is priced at the ask, a sell at the bid; any other side at the mid.</summary>
    private static decimal SelectSidePrice(string side, decimal bid, decimal ask)
    {
        if (string.Equals(side, nameof(OrderDirection.Buy), StringComparison.OrdinalIgnoreCase))
            return ask;
        if (string.Equals(side, nameof(OrderDirection.Sell), StringComparison.OrdinalIgnoreCase))
            return bid;
        return (bid + ask) / 2m;
    }

    /// <summary>
    /// A spot is accepted unless it is older than the last one the session accepted; a timestamp
    /// of zero or less is never accepted.
    /// </summary>
    private static bool IsSpotTimestampAccepted(LiveSessionEntry session, long symbolId, long timestamp)
    {
        if (timestamp <= 0)
            return false;
        DateTime observedUtc = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
        return session.LastAcceptedSpotTimestampUtc is not DateTime lastAccepted || observedUtc >= lastAccepted;
    }

    /// <summary>A shared spot is fresh when it has a timestamp that was accepted and the session's live input is not stale.</summary>
    private static bool IsSharedSpotFresh(LiveSessionEntry session, long? timestamp, bool accepted)
        => timestamp.HasValue && accepted && !session.IsLiveInputStale;

    /// <summary>
    /// The connection options for venueId: the request's broker options when they name it,
    /// else the fallback, else bare options naming the venue.
    /// </summary>
    private static LiveVenueConnectionOptions ResolveVenueOptions(LiveSessionStartRequest request, string? venueId, LiveVenueConnectionOptions? fallback)
    {
        LiveVenueConnectionOptions? requested = request?.BrokerVenueOptions;
        if (requested is not null && (string.IsNullOrWhiteSpace(venueId) || string.Equals(requested.ProviderId, venueId, StringComparison.OrdinalIgnoreCase)))
            return requested;
        return fallback ?? new LiveVenueConnectionOptions { ProviderId = venueId ?? string.Empty };
    }

    /// <summary>Subscribes the session's symbol again, so the venue sends a current spot.</summary>
    private static async Task RefreshBrokerQuoteAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        ILiveBrokerClient client = session.MarketDataClient ?? session.BrokerClient;
        await client.SubscribeSpotsAsync(new[] { session.BrokerSymbolId }, true, cancellationToken).ConfigureAwait(false);
    }

    // ---- data loaders ----

    /// <summary>The adjustment modes of the Alpaca stock history that the loader choice reads.</summary>
    private static class HistoricalAdjustmentModes
    {
        public const string Raw = "raw";
    }

    /// <summary>A blank mode is raw; any other is trimmed and lower-cased.</summary>
    private static string ResolveAlpacaHistoricalAdjustment(string? historicalAdjustmentMode)
        => string.IsNullOrWhiteSpace(historicalAdjustmentMode)
            ? HistoricalAdjustmentModes.Raw
            : historicalAdjustmentMode.Trim().ToLowerInvariant();

    /// <summary>
    /// Alpaca stock bars for an adjusted mode: the market folders that the Alpaca data sync fills
    /// for the options' feed, read as closed bars only.
    /// </summary>
    private IDataLoader CreateRealTimeAlpacaStockMarketDataLoader(LiveVenueConnectionOptions options, string adjustment, bool closedBarsOnly)
        => new EquityDataLoader(
            TradingConfiguration.DataFolder,
            null,
            TradingVenueDataPaths.ResolveEquityMarketFolders(
                TradingVenueIds.Alpaca,
                TradingConfiguration.DataFolder,
                options.MarketDataFeed ?? TradingConfiguration.Alpaca?.DefaultMarketDataFeed));

    /// <summary>The futures venues read their contract's files as they are; no roll stitching stands in this build.</summary>
    private static IDataLoader WrapFuturesDataLoader(LiveVenueConnectionOptions options, IDataLoader loader) => loader;

    /// <summary>The data subfolder of a fallback venue: its credential profile, else its provider id.</summary>
    private static string ResolveCredentialProfileName(LiveVenueConnectionOptions options)
        => string.IsNullOrWhiteSpace(options.ProfileId) ? options.ProviderId : options.ProfileId;

    /// <summary>The Binance history folder of the options' endpoint: testnet for the paper endpoint, else global.</summary>
    private static string ResolveBinanceHistoricalMarket(LiveVenueConnectionOptions options)
    {
        string profile = BinanceApiConfiguration.ProfileFromBaseUrl(new BinanceApiConfiguration().ResolveBaseUrl(options.IsDemo, options.BaseUrl));
        return CryptoDataPaths.GetBinanceProvider(profile == "paper" ? "testnet" : "global");
    }

    // ---- broker sync status and reconcile ----

    /// <summary>Sets the session's broker error; null clears it.</summary>
    private static void SetBrokerError(LiveSessionEntry session, string? error) => session.LastBrokerError = error;

    /// <summary>The details of the session's current drift: its drift reason, else its sync details.</summary>
    private static string? GetCurrentDriftDetails(LiveSessionEntry session)
        => session.BrokerSyncDriftReason ?? session.BrokerSyncDetails;

    /// <summary>The status is read by polling (GetSessionStatusAsync); a change is published to the log.</summary>
    private void PublishSessionStatus(LiveSessionEntry session)
        => Logger.LogInformation(
            "Live session {SessionId} is {Status}; broker sync {BrokerSyncStatus}: {BrokerSyncDetails}",
            session.Id, session.Status, session.BrokerSyncStatus, session.BrokerSyncDetails);

    /// <summary>Writes the session's status to its strategy run in the audit store; a session without a run has nothing to write.</summary>
    private void PersistSessionState(LiveSessionEntry session, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(session.StrategyRunId) || cancellationToken.IsCancellationRequested)
            return;
        TradeAuditStore.UpdateStrategyRunStatus(session.StrategyRunId, session.Status.ToString(), null, session.CompletedAt, session.Error ?? session.LastBrokerError);
    }

    /// <summary>A session shares broker state when its shared key names a tracked broker connection.</summary>
    private bool UsesSharedBrokerState(LiveSessionEntry session)
        => !session.IsRemote
           && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.ContainsKey(session.SharedBrokerKey);

    /// <summary>A session is broker-authoritative when its shared broker connection keeps order state from the broker's events.</summary>
    private bool IsBrokerAuthoritative(LiveSessionEntry session)
        => UsesSharedBrokerState(session) && sharedBrokerStates[session.SharedBrokerKey].UsesEventDrivenOrderState;

    /// <summary>The sessions bound to the shared broker connection that take their order state from it.</summary>
    private IEnumerable<LiveSessionEntry> GetAuthoritativeSessions(PositionKey state)
        => GetAllSessions().Where(session => IsBoundToSharedBroker(session, state) && IsBrokerAuthoritative(session));

    /// <summary>Broker work is pending while executions wait for authoritative application or an explicit recovery runs.</summary>
    private static bool HasPendingBrokerWork(PositionKey state)
        => state.drainCount > 0
           || state.ActiveExplicitAuthorityRecovery is not null
           || (state.AuthoritativeExecutions?.Reader.Count ?? 0) > 0;

    /// <summary>
    /// Ends the current mutation authority: anything holding its token is cancelled, and a new
    /// epoch starts; Alpaca connections never hold it, as when the connection is made.
    /// </summary>
    private static void ResetMutationAuthority(PositionKey state)
    {
        CancellationTokenSource previous = state.MutationAuthorityCts;
        var next = new CancellationTokenSource();
        if (TradingVenueIds.IsAlpaca(state.ProviderId))
            next.Cancel();
        state.MutationAuthorityCts = next;
        state.MutationAuthorityEpoch++;
        previous.Cancel();
    }

    /// <summary>Forgets the running projection drain, so the next projection starts a new one.</summary>
    private static void ResetProjectionDrain(PositionKey state) => state.ForgetProjectionDrain();

    private sealed partial class PositionKey
    {
        public void ForgetProjectionDrain()
        {
            isDraining = false;
            drainTask = null!;
        }
    }

    /// <summary>Asks the session's broker for a reconcile after delayMilliseconds; a shared connection reconciles once for all its sessions.</summary>
    private void RequestReconcile(LiveSessionEntry session, int delayMilliseconds = 0, bool force = false)
    {
        if (!string.IsNullOrWhiteSpace(session.SharedBrokerKey) && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey? state))
        {
            RequestReconcile(state, delayMilliseconds, force);
            return;
        }
        if (session.BrokerClient is not ILiveBrokerClient client)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMilliseconds > 0)
                    await Task.Delay(delayMilliseconds, session.Cts.Token).ConfigureAwait(false);
                await client.ReconcileAsync(session.Cts.Token).ConfigureAwait(false);
                session.LastBrokerSyncAtUtc = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogWarning(ex, "Broker reconcile failed for live session {SessionId}", session.Id);
            }
        });
    }

    /// <summary>
    /// Reconciles the shared broker connection after delayMilliseconds and keeps the snapshot,
    /// unless authority was invalidated again while it ran. Without force, a snapshot already
    /// taken after the last invalidation is kept.
    /// </summary>
    private void RequestReconcile(PositionKey state, int delayMilliseconds = 0, bool force = false)
    {
        long epoch;
        lock (state.stateLock)
        {
            if (!force && !state.AuthorityInvalidated && state.LastReconcile is not null
                && state.LastReconcileAuthorityEpoch == state.AuthorityInvalidationEpoch)
                return;
            epoch = state.AuthorityInvalidationEpoch;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                if (delayMilliseconds > 0)
                    await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                DateTime requestedAtUtc = DateTime.UtcNow;
                ProtoOAReconcileRes reconcile = await state.BrokerClient.ReconcileAsync().ConfigureAwait(false);
                lock (state.stateLock)
                {
                    if (state.AuthorityInvalidationEpoch != epoch)
                        return;
                    state.LastReconcile = reconcile;
                    state.LastReconcileStartedAtUtc = requestedAtUtc;
                    state.LastReconcileAtUtc = DateTime.UtcNow;
                    state.LastReconcileRequestCompletedAtUtc = state.LastReconcileAtUtc;
                    state.LastReconcileAuthorityEpoch = epoch;
                    state.OpenOrderStateSeeded = true;
                    state.PositionStateSeeded = true;
                    state.AuthorityInvalidated = false;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Logger.LogWarning(ex, "Broker reconcile failed for shared connection {BrokerKey}", state.Key);
            }
        });
    }

    // ---- spot fan-out, position prices and the ledger ----

    private static bool IsSessionRunning(LiveSessionEntry session) => session.Status == LiveSessionStatus.Running;

    private static DateTime ToUtcDateTime(long unixMilliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;

    /// <summary>Counts a call on counter; true on every interval-th call, so an interval of one or less samples every call.</summary>
    private static bool ShouldSample(ref long counter, int interval)
        => Interlocked.Increment(ref counter) % Math.Max(1, interval) == 0;

    /// <summary>One shared quote is printed by each of n sessions every n-th time, so the prints per quote stay about one.</summary>
    private static int GetSampleInterval(int sessionCount) => Math.Max(1, sessionCount);

    /// <summary>Puts the repriced positions into the session's live position rows that its status reads.</summary>
    private static void ProcessTradePrints(LiveSessionEntry session, IReadOnlyList<LivePositionDto> positions)
    {
        foreach (LivePositionDto position in positions)
            session.LivePositions[position.PositionId] = position;
    }

    /// <summary>The name of a broker symbol: the session's own symbol for its id, else the broker's name for the id.</summary>
    private static string? SymbolIdToName(LiveSessionEntry session, long symbolId)
    {
        if (symbolId == session.BrokerSymbolId)
            return session.Symbol.ToString();
        return session.BrokerSymbolNames.TryGetValue(symbolId, out string? name) ? name : null;
    }

    /// <summary>A position closes against the other side: a buy at the bid, a sell at the ask.</summary>
    private static decimal ResolveCurrentPriceForSide(string side, decimal bid, decimal ask)
        => string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase) ? ask : bid;

    /// <summary>The broker's unrealized P&amp;L of the position, when the broker's figure is to be used and it has one.</summary>
    private decimal? GetBrokerUnrealizedPnl(LiveSessionEntry session, long positionId, bool useBrokerFigure)
        => useBrokerFigure
           && !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey? state)
            ? GetCachedUnrealizedPnl(state, positionId)
            : null;

    /// <summary>
    /// (close - entry) x native quantity x contract multiplier, negated for a sell, in the
    /// symbol's quote currency, with the symbol's own quantity contract where the session holds
    /// one; null without an entry price.
    /// </summary>
    private decimal? CalculateUnrealizedPnl(LiveSessionEntry session, long symbolId, string side, decimal? entryPrice, decimal closePrice, decimal quantityLots)
    {
        if (entryPrice is not decimal entry)
            return null;
        LiveBrokerQuantityContract contract = session.SymbolQuantityContracts.TryGetValue(symbolId, out LiveBrokerQuantityContract? symbolContract)
            ? symbolContract
            : GetQuantityContract(session);
        decimal sign = string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase) ? -1m : 1m;
        return (closePrice - entry) * contract.ConvertLotsToNative(quantityLots) * contract.ContractMultiplier * sign;
    }

    /// <summary>The broker instrument of the session's symbol: its broker symbol id.</summary>
    private static string? GetBrokerInstrumentId(LiveSessionEntry session)
        => session.BrokerSymbolId > 0 ? session.BrokerSymbolId.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>The broker account the session trades in.</summary>
    private string? GetExecutionAccountId(LiveSessionEntry session) => BuildAccountKey(session)?.AccountId;

    /// <summary>The label of the session's execution account: its account code, else its account id.</summary>
    private string? GetExecutionAccountLabel(LiveSessionEntry session)
    {
        var account = BuildAccountKey(session);
        return account is null ? null : string.IsNullOrWhiteSpace(account.Value.AccountCode) ? account.Value.AccountId : account.Value.AccountCode;
    }

    /// <summary>A named figure of the session's shared broker account (its conversion rates by label).</summary>
    private decimal? GetBrokerFigure(LiveSessionEntry session, string figureName)
        => !string.IsNullOrWhiteSpace(session.SharedBrokerKey)
           && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey? state)
           && state.AccountConversionRates.TryGetValue(figureName, out decimal value)
            ? value
            : null;

    private static string SerializeMetadata(IReadOnlyDictionary<string, object> metadata) => JsonSerializer.Serialize(metadata);

    /// <summary>Writes one event of the session's run to the trade audit store, in the store's field order.</summary>
    private void RecordLedgerEvent(
        LiveSessionEntry session, string strategyRunId, string sessionId, string? portfolioId, string eventType, DateTime eventTimeUtc,
        string? instrument, string? direction, long welvoroTradeId, long? welvoroOrderId, long? cTraderOrderId, long? cTraderPositionId,
        string? cTraderTradeId, string? brokerLabel, decimal? quantityLots, long? volumeUnits, decimal? entryPrice, decimal? exitPrice,
        decimal? stopLoss, decimal? targetPrice, decimal? pnlAmount, string? pnlCurrency, string? brokerError, string? metadataJson, string? eventId)
        => TradeAuditStore.LogTradeEvent(strategyRunId, sessionId, portfolioId!, eventType, eventTimeUtc, instrument, direction, welvoroTradeId,
            welvoroOrderId, cTraderOrderId, cTraderPositionId, cTraderTradeId, brokerLabel, quantityLots, volumeUnits, entryPrice, exitPrice,
            stopLoss, targetPrice, pnlAmount, pnlCurrency, brokerError, metadataJson, eventId);

    // ---- order errors, live input status and pending orders ----

    /// <summary>The Interactive Brokers order error that names a TWS-rejected order mutation (InteractiveBrokersTwsClient's error 103).</summary>
    private static class IbBrokerClient
    {
        public const string InteractiveBrokersOrderErrorCode = "IBKR103";
    }

    private sealed partial class LiveSessionEntry
    {
        /// <summary>Guards IsLive and IsRecovering of the session's live-input sync task.</summary>
        public readonly object DispatchLock = new();
    }

    /// <summary>The broker account snapshot no longer stands once the broker refused an order; it is read again.</summary>
    private static void InvalidateCoordinationSnapshot(LiveSessionEntry session)
    {
        session.LastBrokerAccountSnapshotAtUtc = null;
        session.LastBrokerAccountSignedQuantityLots = null;
    }

    /// <summary>The broker-backed allocation is refreshed from a broker reconcile.</summary>
    private void RefreshBrokerBackedAllocation(LiveSessionEntry session, int delayMilliseconds, bool force)
        => RequestReconcile(session, delayMilliseconds, force);

    /// <summary>An order error changes broker state when it names an order or a position.</summary>
    private static bool IsStateAffectingError(ProtoOAOrderErrorEvent error) => error.OrderId > 0 || error.PositionId > 0;

    private static string DescribeForLog(ProtoOAOrderErrorEvent error)
        => $"{error.ErrorCode}: {error.Description} (order {error.OrderId}, position {error.PositionId})";

    private static string FormatOrderError(string? code, string? description)
        => string.IsNullOrWhiteSpace(description) ? code ?? string.Empty : string.IsNullOrWhiteSpace(code) ? description : $"{code}: {description}";

    /// <summary>Shows an error on the session's live status.</summary>
    private static void ReportSessionError(LiveSessionEntry session, string message) => session.LastBrokerError = message;

    /// <summary>The latest time the broker was heard from: an execution, a fill or an accepted spot.</summary>
    private static DateTime? GetLastBrokerEventAtUtc(LiveSessionEntry session)
        => new[] { session.LastBrokerExecutionEventAtUtc, session.LastBrokerFillEventAtUtc, session.LastAcceptedSpotTimestampUtc }.Max();

    private static string BuildLiveInputDetails(LiveSessionEntry session, string status, bool isStale)
        => isStale
            ? $"{status}: live input for {session.Symbol} is stale."
            : $"{status}: market data for {session.Symbol} continues on a separate connection.";

    /// <summary>An error status is a fault; stale and degraded input are not.</summary>
    private static bool IsFaultStatus(string? status) => string.Equals(status, "Error", StringComparison.Ordinal);

    private void RecordLiveInputDetails(LiveSessionEntry session, string details)
        => Logger.LogInformation("Live input of session {SessionId}: {Details}", session.Id, details);

    /// <summary>The session's live-input sync: reconciles with the broker, again while another fault came in meanwhile.</summary>
    private sealed class SessionDispatchState
    {
        public LiveTradingService Owner = null!;
        public LiveSessionEntry Session = null!;

        public Task RunAsync()
        {
            while (true)
            {
                Owner.RequestReconcile(Session);
                lock (Session.DispatchLock)
                {
                    if (!Session.IsRecovering)
                    {
                        Session.IsLive = false;
                        return Task.CompletedTask;
                    }
                    Session.IsRecovering = false;
                }
            }
        }
    }

    /// <summary>A position id that an order error names, matched against tracked and pending orders.</summary>
    private sealed class PositionLookup
    {
        public long PositionId;

        public bool MatchesTrackedOrder(TrackedOrder order) => order.CTraderPositionId == PositionId;

        public bool MatchesPendingOrder(PendingOrderEntry pending) => pending.BrokerPositionId == PositionId;
    }

    /// <summary>The broker position of an execution event, matched against pending orders.</summary>
    private sealed class ExecutionLookup
    {
        public long? PositionId;

        public bool MatchesPendingOrder(PendingOrderEntry pending) => pending.BrokerPositionId == PositionId;
    }

    /// <summary>Pending orders keyed by local order id whose broker position is PositionId.</summary>
    private sealed class PositionIdFilter
    {
        public long PositionId;

        public bool Matches(KeyValuePair<long, PendingOrderEntry> entry) => entry.Value.BrokerPositionId == PositionId;
    }

    /// <summary>A session on a shared broker connection owns only what it can name; a session with its own connection owns all.</summary>
    private string GetOwnershipScope(LiveSessionEntry session) => UsesSharedBrokerState(session) ? "shared" : "session";

    private static bool RequiresStrictOwnership(string scope) => string.Equals(scope, "shared", StringComparison.Ordinal);

    /// <summary>The position id a broker error text names ("position 123", "positionId=123"); false when it names none.</summary>
    private static bool TryParsePositionId(string? description, out long positionId)
    {
        positionId = 0L;
        if (string.IsNullOrWhiteSpace(description))
            return false;
        var match = System.Text.RegularExpressions.Regex.Match(description, @"position\s*(?:id)?\s*[:=#]?\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out positionId) && positionId > 0;
    }

    /// <summary>An event of an order that rests at the broker (any type but market).</summary>
    private static bool IsPendingOrderEvent(ProtoOAExecutionEvent executionEvent)
        => executionEvent.Order is { } order && order.OrderType != ProtoOAOrderType.Market;

    /// <summary>The broker position of an execution event: the event's position, else its order's.</summary>
    private static long? GetEventPositionId(ProtoOAExecutionEvent executionEvent)
    {
        if (executionEvent.Position is { PositionId: > 0 } position)
            return position.PositionId;
        if (executionEvent.Order is { PositionId: > 0 } order)
            return order.PositionId;
        return null;
    }

    /// <summary>The local order that the event's broker order was placed for.</summary>
    private static long? ResolvePendingOrderKey(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent)
        => executionEvent.Order is { OrderId: > 0 } order && session.PendingOrderIdsByBrokerId.TryGetValue(order.OrderId, out long localOrderId)
            ? localOrderId
            : null;

    /// <summary>Hands the settling execution to whoever waits on the pending order.</summary>
    private static void CompletePendingOrder(LiveSessionEntry session, PendingOrderEntry pending, ProtoOAExecutionEvent executionEvent)
    {
        if (executionEvent.Order is { OrderId: > 0 } order)
            session.PendingOrderIdsByBrokerId.TryRemove(order.OrderId, out _);
        pending.Completion.TrySetResult(executionEvent);
    }

    private static string DescribeExecutionEvent(ProtoOAExecutionEvent executionEvent)
        => $"{executionEvent.ExecutionType} order {executionEvent.Order?.OrderId} position {executionEvent.Position?.PositionId} deal {executionEvent.Deal?.DealId}";

    private static PositionDictionary<LivePositionDto> GetPositionBook(LiveSessionEntry session) => session.LivePositions;

    /// <summary>Sessions on a shared broker connection take the broker's own P&amp;L figures.</summary>
    private bool UsesBrokerReportedPnl(LiveSessionEntry session) => UsesSharedBrokerState(session);

    private static decimal SelectMarkPrice(string side, decimal bid, decimal ask) => ResolveCurrentPriceForSide(side, bid, ask);

    private decimal? TryGetBrokerUnrealizedPnl(LiveSessionEntry session, long positionId, bool useBrokerFigure)
        => GetBrokerUnrealizedPnl(session, positionId, useBrokerFigure);

    private decimal? ComputeUnrealizedPnl(LiveSessionEntry session, string side, decimal? entryPrice, decimal markPrice, decimal quantityLots)
        => CalculateUnrealizedPnl(session, session.BrokerSymbolId, side, entryPrice, markPrice, quantityLots);

    /// <summary>The owner shown on the session's positions: its strategy key, else its id.</summary>
    private static string GetPositionOwnerLabel(LiveSessionEntry session) => session.StrategyKey ?? session.Id;

    private string? GetPositionAccountId(LiveSessionEntry session) => GetExecutionAccountId(session);

    /// <summary>The venue of the session's positions: its broker's provider id.</summary>
    private static string? GetPositionVenue(LiveSessionEntry session) => session.BrokerVenueOptions?.ProviderId ?? session.ProviderId;

    // ---- spot and minute-bar routing across a session's instruments ----

    /// <summary>The session and the execution views it owns, itself first.</summary>
    private IEnumerable<LiveSessionEntry> GetSessionAndViews(LiveSessionEntry owner)
        => new[] { owner }.Concat(sessions.Values.Where(session => !ReferenceEquals(session, owner) && ReferenceEquals(session.ExecutionOwner, owner)));

    /// <summary>The source symbol of the session's own bars.</summary>
    private long GetSourceSymbolId(LiveSessionEntry session) => session.SymbolId;

    /// <summary>The source symbol of an additional instrument's bars.</summary>
    private static long GetInstrumentSourceSymbolId(AdditionalInstrument instrument) => instrument.SymbolId;

    /// <summary>An additional instrument's bar runs on its execution view's engine, which must stand.</summary>
    private void RequireViewEngine(LiveSessionEntry executionView)
    {
        if (executionView.Engine is null)
            throw new InvalidOperationException($"Execution view {executionView.Id} has no engine for its instrument bars.");
    }

    /// <summary>
    /// The completed minute bars that every instrument has moved past: none while an instrument
    /// has no pending bar; else those at or before the oldest pending bar, oldest first, the
    /// primary's before an instrument's of the same minute, which leave the queue.
    /// </summary>
    private static List<PendingBarItem> ReleasePendingMinuteBars(List<PendingBarItem> pending, IReadOnlyList<DateTime?> pendingBarTimes)
    {
        if (pending.Count == 0 || pendingBarTimes.Count == 0 || pendingBarTimes.Any(time => !time.HasValue))
            return new List<PendingBarItem>();
        DateTime cutoff = pendingBarTimes.Min(time => time!.Value);
        List<PendingBarItem> released = pending
            .Where(item => item.Bar.Timestamp <= cutoff)
            .OrderBy(item => item.Bar.Timestamp)
            .ThenByDescending(item => item.IsPrimary)
            .ThenBy(item => item.SourceSymbolId)
            .ToList();
        pending.RemoveAll(item => item.Bar.Timestamp <= cutoff);
        return released;
    }
}
