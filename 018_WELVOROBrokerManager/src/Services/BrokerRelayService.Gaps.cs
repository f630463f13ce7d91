/*
 * Relays client requests to shared upstream broker connections and fans the upstream's events back
 * out to the clients. A connect request builds or joins one SharedBrokerConnection per provider,
 * account, demo or live, and data or trading key, and registers a numbered lease on it. Each later
 * request names its lease, which is checked against the calling session before the operation runs
 * on that connection's upstream client. Upstream callbacks write into the connection's unbounded
 * channel, and one pump task per connection reads it and sends a copy to each target lease. A
 * per-key semaphore orders connects and releases, while the per-connection SyncRoot guards the
 * lease and subscription sets.
 */
using System.Threading.Channels;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;
using Google.Protobuf;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// The members of the relay that its receive loop, snapshots and lifetime call.
/// </summary>
public sealed partial class BrokerRelayService
{
    /// <summary>One upstream broker account shared by the leases that connected to it.</summary>
    private sealed class SharedBrokerConnection
    {
        public SharedBrokerConnection(LiveBrokerConnectRequest connectRequest, string sharedKey, IRelayUpstreamClient upstream)
        {
            ConnectRequest = connectRequest;
            SharedKey = sharedKey;
            Upstream = upstream;
        }

        public LiveBrokerConnectRequest ConnectRequest { get; }
        public string SharedKey { get; }
        public IRelayUpstreamClient Upstream { get; }
        /// <summary>
        /// Leases currently sharing this upstream; changed and read under SyncRoot, and once a
        /// release empties it the connection is removed and its upstream disposed.
        /// </summary>
        public HashSet<string> LeaseIds { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Guards LeaseIds and both subscription maps, which DispatchAsync, ReleaseLeaseAsync and
        /// the pump use from different tasks.
        /// </summary>
        public object SyncRoot { get; } = new();
        /// <summary>
        /// Spot symbol ids per lease; a symbol stays subscribed upstream while any lease's set
        /// still contains it, and the pump routes spot events by these sets.
        /// </summary>
        public Dictionary<string, HashSet<long>> SymbolSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Cleared for a lease on release together with its spot set.
        /// </summary>
        public Dictionary<string, HashSet<long>> MinuteBarSubscriptionsByLease { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Unbounded so the upstream callbacks' TryWrite never waits; the pump is its only reader,
        /// and completing the writer on the last release ends the pump.
        /// </summary>
        public Channel<LiveBrokerWsEvent> UpstreamEvents { get; } = Channel.CreateUnbounded<LiveBrokerWsEvent>();
    }

    /// <summary>A lease and the shared connection it belongs to.</summary>
    private sealed class LeaseContext
    {
        /// <summary>
        /// Key into the connections map and into replacementLocks, so a release finds both the
        /// connection and the lock it must take.
        /// </summary>
        public required string SharedKey { get; init; }
        /// <summary>
        /// ResolveConnection compares this by reference, so only the session that created the lease
        /// can send requests on it.
        /// </summary>
        public required BrokerRelayClientSession Client { get; init; }
    }

    private sealed class ActiveLeaseNotice;

    private sealed class UpstreamReconnectState;

    public void Dispose()
    {
        // The exchange lets only the first caller run the teardown; any later or concurrent call
        // sees 1 and returns.
        if (Interlocked.Exchange(ref disposedState, 1) != 0)
            return;
        disposed = true;
        sweepTimer.Dispose();
        // Sessions are aborted here; their leases are not released by Dispose itself.
        foreach (var session in clients.Values)
            session.Abort();
    }

    /// <summary>
    /// Drops the sessions whose socket is no longer open, so they leave the client counts.
    /// </summary>
    private void SweepStaleSessions()
    {
        foreach (var (connectionId, session) in clients)
        {
            // Open sessions are kept; a closed one is removed from both clients and
            // connectedClientIds under the same connection id.
            if (session.IsOpen)
                continue;
            clients.TryRemove(connectionId, out _);
            connectedClientIds.TryRemove(connectionId, out _);
        }
    }

    /// <summary>
    /// Releases the client's leases and closes the session once its receive loop has ended.
    /// </summary>
    public async Task DisconnectClientAsync(BrokerRelayClientSession session, CancellationToken cancellationToken)
    {
        // A snapshot is iterated because ReleaseLeaseAsync removes each lease from the session
        // during the loop; releasing one by one lets the last lease of a shared connection close
        // its upstream.
        foreach (var leaseId in session.GetLeaseIdsSnapshot())
            await ReleaseLeaseAsync(session, leaseId);
        // Disposed only after every lease is released, so no lease still points at a disposed
        // session.
        session.Dispose();
    }

    /// <summary>
    /// These sets decide which operations ProcessRelayRequestAsync accepts besides connect, and the
    /// mutating set also decides whether a failure may report SubmissionNotSent; Ordinal means
    /// names must match exactly, case included.
    /// </summary>
    static BrokerRelayService()
    {
        MutatingMessageTypes = new(StringComparer.Ordinal)
        {
            LiveBrokerOperations.PlaceMarketOrder, LiveBrokerOperations.PlacePendingOrder, LiveBrokerOperations.ClosePosition,
            LiveBrokerOperations.ClosePositionVolume, LiveBrokerOperations.AmendPositionProtection,
            LiveBrokerOperations.AmendPendingOrder, LiveBrokerOperations.CancelOrder, LiveBrokerOperations.ResetSimulationState
        };
        QueryMessageTypes = new(StringComparer.Ordinal)
        {
            LiveBrokerOperations.GetSymbolId, LiveBrokerOperations.GetSymbolName, LiveBrokerOperations.GetSymbolDetails,
            LiveBrokerOperations.GetQuantityContract, LiveBrokerOperations.GetPriceContract, LiveBrokerOperations.GetExpectedMargin,
            LiveBrokerOperations.GetOrderHistory, LiveBrokerOperations.GetDealHistory, LiveBrokerOperations.Reconcile,
            LiveBrokerOperations.GetTrader, LiveBrokerOperations.GetAccountCurrency, LiveBrokerOperations.GetTrendbars,
            LiveBrokerOperations.GetTickData
        };
        SubscriptionMessageTypes = new(StringComparer.Ordinal)
        {
            LiveBrokerOperations.SubscribeSpots, LiveBrokerOperations.UnsubscribeSpots
        };
        TerminalMessageTypes = new(StringComparer.Ordinal) { LiveBrokerOperations.Disconnect };
    }

    /// <summary>
    /// Answers one request: connect opens (or joins) the shared upstream connection of the broker
    /// account and hands out a lease; every other operation runs on the upstream of the request's
    /// lease, and disconnect releases the lease.
    /// </summary>
    private async Task ProcessRelayRequestAsync(BrokerRelayClientSession client, LiveBrokerWsRequest request, CancellationToken ct)
    {
        // Logged before any work, so a request that later fails still has its receipt in the log
        // and monitor.
        await LogRelayEventAsync(RelayMonitorEventTypes.RequestReceived, "Debug", "[services] Relay request received.", client.ConnectionId, request.LeaseId, null, request.RequestId, request.Operation, null, null, null, null, null);
        var operation = request.Operation;
        // Set just before DispatchAsync is called; a mutating request that fails before that
        // point, on lease lookup or the test hook, is answered with SubmissionNotSent true.
        var dispatched = false;
        LiveBrokerWsResponse response;
        try
        {
            JsonNode? payload;
            if (operation == LiveBrokerOperations.Connect)
            {
                payload = await ConnectLeaseAsync(client, DeserializePayload<LiveBrokerConnectRequest>(request.Payload, operation), ct);
            }
            else if (MutatingMessageTypes.Contains(operation) || QueryMessageTypes.Contains(operation)
                     || SubscriptionMessageTypes.Contains(operation) || TerminalMessageTypes.Contains(operation))
            {
                // Throws KeyNotFoundException for a missing, foreign or orphaned lease, which the
                // catch maps to BROKER_RELAY_LEASE_NOT_FOUND.
                var connection = ResolveConnection(client, request.LeaseId);
                // The hook runs after the lease is resolved but before dispatched is set, so an
                // exception from it is reported as a submission that was not sent.
                if (MutatingMessageTypes.Contains(operation) && BeforeMutationDispatchForTesting is { } beforeMutation)
                    await beforeMutation(operation);
                dispatched = true;
                payload = await DispatchAsync(client, connection, request.LeaseId!, operation, request.Payload, ct);
            }
            else
            {
                throw new NotSupportedException($"Broker relay operation '{operation}' is not supported.");
            }
            response = new LiveBrokerWsResponse { Type = LiveBrokerMessageTypes.Response, RequestId = request.RequestId, Success = true, Payload = payload };
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            response = new LiveBrokerWsResponse
            {
                Type = LiveBrokerMessageTypes.Response,
                RequestId = request.RequestId,
                Success = false,
                Error = error.Message,
                ErrorType = error.GetType().Name,
                ErrorCode = error switch
                {
                    KeyNotFoundException => "BROKER_RELAY_LEASE_NOT_FOUND",
                    NotSupportedException => "BROKER_RELAY_OPERATION_NOT_SUPPORTED",
                    _ => "BROKER_RELAY_REQUEST_FAILED"
                },
                SubmissionNotSent = MutatingMessageTypes.Contains(operation) && !dispatched
            };
        }
        // The send outcome is only logged; the method does not act on it.
        var outcome = await client.SendAsync(request.RequestId, response, ct);
        await LogRelayEventAsync(RelayMonitorEventTypes.ResponseSent, "Debug", "[services] Relay response sent: " + outcome + ".", client.ConnectionId, request.LeaseId, null, request.RequestId, request.Operation, response.Success, response.Error, null, null, null);
    }

    private async Task<JsonNode?> ConnectLeaseAsync(BrokerRelayClientSession client, LiveBrokerConnectRequest request, CancellationToken ct)
    {
        // A provider id that TryNormalize accepts is replaced by its normalized form; any other id
        // is used as given.
        var provider = TradingVenueIds.TryNormalize(request.ProviderId, out var normalized) ? normalized : request.ProviderId;
        // For provider p, account 42, demo, trading, the key is "p:42:demo:trading"; connects
        // agreeing on all four parts share one upstream, while a data-only connect for the same
        // account gets its own.
        var sharedKey = $"{provider}:{request.AccountId}:{(request.IsDemo ? "demo" : "live")}:{(request.MarketDataOnly ? "data" : "trading")}";
        // One lock a shared key: a connect joins or builds the connection and registers its lease
        // while no release of the same key can close it.
        var keyLock = replacementLocks.GetOrAdd(sharedKey, _ => new SemaphoreSlim(1, 1));
        // Awaited before the try, so a cancelled wait throws without releasing a lock it never
        // took.
        await keyLock.WaitAsync(ct);
        SharedBrokerConnection? connection;
        string leaseId;
        try
        {
            if (!connections.TryGetValue(sharedKey, out connection))
            {
                // Limits concurrent upstream connects across all keys; released in the finally
                // whether the connect succeeds or throws.
                await connectAttemptLimiter.WaitAsync(ct);
                IRelayUpstreamClient upstream;
                try
                {
                    upstream = upstreamFactory.Create(request);
                    try
                    {
                        if (request.MarketDataOnly)
                            await upstream.ConnectMarketDataAsync(ct);
                        else
                            await upstream.ConnectAsync(ct);
                    }
                    catch
                    {
                        // A failed connect disposes the new upstream and rethrows, so no
                        // connection is registered and no lease is handed out.
                        upstream.Dispose();
                        throw;
                    }
                }
                finally
                {
                    connectAttemptLimiter.Release();
                }
                // The local is captured by the handlers below, so they keep writing into this
                // connection's channel.
                var created = connection = new SharedBrokerConnection(request, sharedKey, upstream);
                // Each event carries the shared key as its LeaseId for now; the pump replaces it
                // with each target lease's id before sending.
                upstream.SpotEventReceived += (_, spot) => created.UpstreamEvents.Writer.TryWrite(ToEvent(LiveBrokerEvents.Spot, sharedKey, spot));
                upstream.ExecutionEventReceived += (_, execution) => created.UpstreamEvents.Writer.TryWrite(ToEvent(LiveBrokerEvents.Execution, sharedKey, execution));
                upstream.OrderErrorEventReceived += (_, orderError) => created.UpstreamEvents.Writer.TryWrite(ToEvent(LiveBrokerEvents.OrderError, sharedKey, orderError));
                // Registered only after the upstream connected, so a joining connect never sees a
                // half-built connection.
                connections[sharedKey] = created;
                // One pump per connection, started without awaiting; it runs until the channel
                // writer is completed on the last release.
                _ = Task.Run(() => PumpUpstreamEventsAsync(created));
            }

            // Ids come from one process-wide counter, such as "lease-7", and are formatted with
            // the invariant culture so digits never depend on locale.
            leaseId = "lease-" + Interlocked.Increment(ref sessionSequence).ToString(System.Globalization.CultureInfo.InvariantCulture);
            lock (connection.SyncRoot)
                connection.LeaseIds.Add(leaseId);
            // All registration happens inside the key lock, so a release of the same key cannot
            // close the connection between the join and this point.
            leases[leaseId] = new LeaseContext { SharedKey = sharedKey, Client = client };
            client.AddLease(leaseId);
        }
        finally
        {
            keyLock.Release();
        }
        await LogRelayEventAsync(RelayMonitorEventTypes.LeaseConnected, "Information", "[services] Relay lease created.", client.ConnectionId, leaseId, sharedKey, null, LiveBrokerOperations.Connect, true, null, null, null, null);
        // Built after the lock is released; UpstreamConnected reports the upstream's state at this
        // moment, even for a joined connection.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerConnectResponse
        {
            ProtocolVersion = LiveBrokerProtocol.Version,
            LeaseId = leaseId,
            SharedKey = sharedKey,
            ProviderId = provider,
            AccountId = connection.Upstream.AccountId,
            AccountCode = connection.Upstream.AccountIdentifier,
            IsDemo = request.IsDemo,
            EntryProtectionCapabilities = connection.Upstream.EntryProtectionCapabilities,
            UpstreamConnected = connection.Upstream.IsConnected
        });
    }

    private SharedBrokerConnection ResolveConnection(BrokerRelayClientSession client, string? leaseId)
    {
        // All four must hold: an id was sent, the lease exists, this same session object owns it,
        // and its shared connection is still registered.
        if (leaseId is not null
            && leases.TryGetValue(leaseId, out var lease)
            && ReferenceEquals(lease.Client, client)
            && connections.TryGetValue(lease.SharedKey, out var connection))
            return connection;
        throw new KeyNotFoundException($"Broker relay lease '{leaseId}' is not held by this connection.");
    }

    private async Task<JsonNode?> DispatchAsync(BrokerRelayClientSession client, SharedBrokerConnection connection, string leaseId, string operation, JsonNode? payload, CancellationToken ct)
    {
        var upstream = connection.Upstream;
        switch (operation)
        {
            case LiveBrokerOperations.Disconnect:
                // Ownership was already checked by ResolveConnection, so only the caller's own
                // lease is released; the response carries no payload.
                await ReleaseLeaseAsync(client, leaseId);
                return null;
            case LiveBrokerOperations.GetSymbolId:
                return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolIdResponse { SymbolId = await upstream.GetSymbolIdAsync(DeserializePayload<LiveBrokerSymbolIdRequest>(payload, operation).SymbolName, ct) });
            case LiveBrokerOperations.GetSymbolName:
                return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolNameResponse { SymbolName = await upstream.GetSymbolNameAsync(DeserializePayload<LiveBrokerSymbolRequest>(payload, operation).SymbolId, ct) });
            case LiveBrokerOperations.GetSymbolDetails:
                return ToProtoPayload(await upstream.GetSymbolDetailsAsync(DeserializePayload<LiveBrokerSymbolRequest>(payload, operation).SymbolId, ct));
            case LiveBrokerOperations.GetQuantityContract:
                return LiveBrokerJson.SerializeToNode(await upstream.GetQuantityContractAsync(DeserializePayload<LiveBrokerSymbolRequest>(payload, operation).SymbolId, ct));
            case LiveBrokerOperations.GetPriceContract:
                return LiveBrokerJson.SerializeToNode(await upstream.GetPriceContractAsync(DeserializePayload<LiveBrokerSymbolRequest>(payload, operation).SymbolId, ct));
            case LiveBrokerOperations.GetExpectedMargin:
                var margin = DeserializePayload<LiveBrokerExpectedMarginRequest>(payload, operation);
                return ToProtoPayload(await upstream.GetExpectedMarginAsync(margin.SymbolId, margin.Volumes, ct));
            case LiveBrokerOperations.GetOrderHistory:
                var orders = DeserializePayload<LiveBrokerHistoryRequest>(payload, operation);
                // Each protobuf history record is returned as base64 of its serialized bytes.
                return LiveBrokerJson.SerializeToNode(new LiveBrokerOrderHistoryResponse { OrdersBase64 = (await upstream.GetOrderHistoryAsync(orders.FromTimestamp, orders.ToTimestamp, orders.Limit, ct)).Select(ToBase64).ToList() });
            case LiveBrokerOperations.GetDealHistory:
                var deals = DeserializePayload<LiveBrokerHistoryRequest>(payload, operation);
                return LiveBrokerJson.SerializeToNode(new LiveBrokerDealHistoryResponse { DealsBase64 = (await upstream.GetRecentDealHistoryAsync(deals.FromTimestamp, deals.ToTimestamp, deals.Limit, ct)).Select(ToBase64).ToList() });
            case LiveBrokerOperations.SubscribeSpots:
            case LiveBrokerOperations.UnsubscribeSpots:
                var symbols = DeserializePayload<LiveBrokerSubscribeRequest>(payload, operation);
                var subscribe = operation == LiveBrokerOperations.SubscribeSpots;
                // The upstream subscribe runs before the lease sets change, so if it throws the
                // lease keeps no record of those symbols.
                if (subscribe)
                    await upstream.SubscribeSpotsAsync(symbols.SymbolIds, symbols.IncludeTimestamp, ct);
                lock (connection.SyncRoot)
                {
                    if (!connection.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var held))
                        connection.SymbolSubscriptionsByLease[leaseId] = held = [];
                    foreach (var symbolId in symbols.SymbolIds)
                        _ = subscribe ? held.Add(symbolId) : held.Remove(symbolId);
                    // The upstream keeps a symbol while any lease of the connection still holds it.
                    symbols = new LiveBrokerSubscribeRequest { SymbolIds = symbols.SymbolIds.Where(id => !connection.SymbolSubscriptionsByLease.Values.Any(set => set.Contains(id))).ToList() };
                }
                if (!subscribe && symbols.SymbolIds.Count > 0)
                    await upstream.UnsubscribeSpotsAsync(symbols.SymbolIds, ct);
                return null;
            case LiveBrokerOperations.Reconcile:
                return ToProtoPayload(await upstream.ReconcileAsync(ct));
            case LiveBrokerOperations.GetTrader:
                return ToProtoPayload(await upstream.GetTraderAsync(ct));
            case LiveBrokerOperations.GetAccountCurrency:
                return LiveBrokerJson.SerializeToNode(new LiveBrokerAccountCurrencyResponse { Currency = await upstream.GetAccountCurrencyAsync(ct) });
            case LiveBrokerOperations.PlaceMarketOrder:
                var market = DeserializePayload<LiveBrokerPlaceMarketOrderRequest>(payload, operation);
                // The request's numeric side is cast straight to the protobuf trade-side enum.
                return ToProtoPayload(await upstream.PlaceMarketOrderAsync(market.SymbolId, (ProtoOATradeSide)market.Side, market.Volume, market.Label, market.Comment, market.EntryProtection, market.EnableExtendedHours, ct));
            case LiveBrokerOperations.PlacePendingOrder:
                var pending = DeserializePayload<LiveBrokerPlacePendingOrderRequest>(payload, operation);
                return ToProtoPayload(await upstream.PlacePendingOrderAsync(pending.SymbolId, (ProtoOAOrderType)pending.OrderType, (ProtoOATradeSide)pending.Side, pending.Volume, pending.LimitPrice, pending.StopPrice, pending.Label, pending.Comment, pending.EntryProtection, pending.EnableExtendedHours, ct));
            case LiveBrokerOperations.ClosePosition:
                var close = DeserializePayload<LiveBrokerClosePositionRequest>(payload, operation);
                return ToProtoPayload(await upstream.ClosePositionAsync(close.PositionId, close.Volume, ct));
            case LiveBrokerOperations.ClosePositionVolume:
                var closeVolume = DeserializePayload<LiveBrokerClosePositionRequest>(payload, operation);
                // Volume and expected side are required here; a missing one throws
                // InvalidDataException, answered as BROKER_RELAY_REQUEST_FAILED.
                return ToProtoPayload(await upstream.ClosePositionVolumeAsync(
                    closeVolume.PositionId,
                    closeVolume.Volume ?? throw new InvalidDataException(operation + " needs a volume."),
                    (ProtoOATradeSide)(closeVolume.ExpectedSide ?? throw new InvalidDataException(operation + " needs the expected side.")),
                    ct));
            case LiveBrokerOperations.AmendPositionProtection:
                var protection = DeserializePayload<LiveBrokerAmendPositionProtectionRequest>(payload, operation);
                return ToProtoPayload(await upstream.AmendPositionProtectionAsync(protection.PositionId, protection.StopLoss, protection.TakeProfit, protection.ClearStopLoss, protection.ClearTakeProfit, ct));
            case LiveBrokerOperations.AmendPendingOrder:
                var amend = DeserializePayload<LiveBrokerAmendPendingOrderRequest>(payload, operation);
                return ToProtoPayload(await upstream.AmendPendingOrderAsync(amend.OrderId, amend.LimitPrice, amend.StopPrice, ct));
            case LiveBrokerOperations.CancelOrder:
                return ToProtoPayload(await upstream.CancelOrderAsync(DeserializePayload<LiveBrokerCancelOrderRequest>(payload, operation).OrderId, ct));
            case LiveBrokerOperations.ResetSimulationState:
                await upstream.ResetSimulationStateAsync(ct);
                return null;
            case LiveBrokerOperations.GetTrendbars:
                var bars = DeserializePayload<LiveBrokerTrendbarsRequest>(payload, operation);
                var barPage = new List<ProtoOATrendbar>();
                // Collects up to PageSize bars; the first bar beyond a full page ends the page
                // with HasMore and that bar's time in milliseconds as the next start, so a bar at
                // minute 28,000,000 gives 1,680,000,000,000.
                await foreach (var bar in upstream.GetTrendbarsAsync(bars.SymbolId, (ProtoOATrendbarPeriod)bars.Period, bars.FromTimestamp, bars.ToTimestamp, ct))
                {
                    // With a PageSize of 0 the first bar already matches, so an empty page with
                    // HasMore is returned.
                    if (barPage.Count == bars.PageSize)
                        return LiveBrokerJson.SerializeToNode(new LiveBrokerTrendbarsResponse { TrendbarsBase64 = barPage.Select(ToBase64).ToList(), HasMore = true, NextFromTimestamp = (long)bar.UtcTimestampInMinutes * 60_000L });
                    barPage.Add(bar);
                }
                return LiveBrokerJson.SerializeToNode(new LiveBrokerTrendbarsResponse { TrendbarsBase64 = barPage.Select(ToBase64).ToList() });
            case LiveBrokerOperations.GetTickData:
                var ticks = DeserializePayload<LiveBrokerTickDataRequest>(payload, operation);
                var tickPage = new List<LiveBrokerTickDto>();
                // Ticks can share a timestamp, so the cursor is a timestamp plus how many ticks at
                // it were already delivered; those are dropped here before paging.
                var skip = ticks.SkipAtFromTimestamp;
                await foreach (var (timestamp, price) in upstream.GetTickDataAsync(ticks.SymbolId, (ProtoOAQuoteType)ticks.QuoteType, ticks.FromTimestamp, ticks.ToTimestamp, ct))
                {
                    if (timestamp == ticks.FromTimestamp && skip > 0)
                    {
                        skip--;
                        continue;
                    }
                    if (tickPage.Count == ticks.PageSize)
                        return LiveBrokerJson.SerializeToNode(new LiveBrokerTickDataResponse
                        {
                            Ticks = tickPage,
                            HasMore = true,
                            NextFromTimestamp = timestamp,
                            NextSkipAtFromTimestamp = tickPage.Count(tick => tick.Timestamp == timestamp)
                                + (timestamp == ticks.FromTimestamp ? ticks.SkipAtFromTimestamp : 0)
                        });
                    tickPage.Add(new LiveBrokerTickDto { Timestamp = timestamp, Tick = price });
                }
                return LiveBrokerJson.SerializeToNode(new LiveBrokerTickDataResponse { Ticks = tickPage });
            default:
                // Reached only by an operation that is in a classification set but has no case
                // above.
                throw new NotSupportedException($"Broker relay operation '{operation}' is not supported.");
        }
    }

    /// <summary>
    /// Drops a lease; the last lease of a shared connection closes its upstream.
    /// </summary>
    private async Task ReleaseLeaseAsync(BrokerRelayClientSession client, string leaseId)
    {
        // Removed from the session first; a second release of the same lease then fails TryRemove
        // and returns without touching the connection or logging.
        client.RemoveLease(leaseId);
        if (!leases.TryRemove(leaseId, out var lease) || !connections.TryGetValue(lease.SharedKey, out var connection))
            return;
        var keyLock = replacementLocks.GetOrAdd(lease.SharedKey, _ => new SemaphoreSlim(1, 1));
        // Waits without a token, so a release is never abandoned on cancellation; it uses the same
        // lock as connect, so no connect can join a connection while it is being closed.
        await keyLock.WaitAsync();
        try
        {
            // The sets are changed under SyncRoot because the dispatcher and the pump read them
            // from other tasks.
            lock (connection.SyncRoot)
            {
                connection.LeaseIds.Remove(leaseId);
                connection.SymbolSubscriptionsByLease.Remove(leaseId);
                connection.MinuteBarSubscriptionsByLease.Remove(leaseId);
            }
            // The connection closes only when no lease remains and it is still registered under
            // its key.
            if (connection.LeaseIds.Count == 0 && connections.TryRemove(lease.SharedKey, out _))
            {
                // Completing the writer lets the pump drain the events already queued and then end
                // before the upstream is disposed.
                connection.UpstreamEvents.Writer.TryComplete();
                connection.Upstream.Dispose();
            }
        }
        finally
        {
            keyLock.Release();
        }
        // Logged after the key lock is released, so logging never delays a connect waiting on the
        // same key.
        await LogRelayEventAsync(RelayMonitorEventTypes.LeaseDisconnected, "Information", "[services] Relay lease released.", client.ConnectionId, leaseId, lease.SharedKey, null, LiveBrokerOperations.Disconnect, true, null, null, null, null);
    }

    /// <summary>
    /// Hands each upstream event to the leases of its connection: spots to the leases that hold
    /// the symbol, executions and order errors to all.
    /// </summary>
    private async Task PumpUpstreamEventsAsync(SharedBrokerConnection connection)
    {
        // Ends when the channel writer is completed on the last release, after every event already
        // queued has been read.
        await foreach (var upstreamEvent in connection.UpstreamEvents.Reader.ReadAllAsync())
        {
            // A spot event's base64 payload is parsed back into a protobuf spot to read its symbol
            // id; other events leave it null and so go to every lease.
            long? spotSymbolId = upstreamEvent.EventName == LiveBrokerEvents.Spot
                ? ProtoOASpotEvent.Parser.ParseFrom(Convert.FromBase64String(LiveBrokerJson.Deserialize<LiveBrokerProtoPayload>(upstreamEvent.Payload!)!.DataBase64!)).SymbolId
                : null;
            string[] targets;
            // Targets are copied under the lock, and the sends below run outside it, so a slow
            // client never holds up dispatch or releases.
            lock (connection.SyncRoot)
                targets = connection.LeaseIds.Where(leaseId => spotSymbolId is null
                    || (connection.SymbolSubscriptionsByLease.TryGetValue(leaseId, out var held) && held.Contains(spotSymbolId.Value))).ToArray();
            foreach (var leaseId in targets)
            {
                // A lease released after the snapshot is skipped.
                if (!leases.TryGetValue(leaseId, out var lease))
                    continue;
                // Each send gets its own event id, its own lease id and a deep copy of the
                // payload, because a JsonNode can have only one parent and each message needs its
                // own node.
                await lease.Client.SendAsync(
                    "event-" + Interlocked.Increment(ref monitorMessageCounter).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new LiveBrokerWsEvent { Type = LiveBrokerMessageTypes.Event, EventName = upstreamEvent.EventName, LeaseId = leaseId, Payload = upstreamEvent.Payload?.DeepClone() },
                    CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The event's LeaseId holds the shared key; PumpUpstreamEventsAsync rewrites it per lease.
    /// </summary>
    private static LiveBrokerWsEvent ToEvent<TMessage>(string eventName, string sharedKey, TMessage message) where TMessage : IMessage<TMessage> =>
        new() { Type = LiveBrokerMessageTypes.Event, EventName = eventName, LeaseId = sharedKey, Payload = ToProtoPayload(message) };

    /// <summary>
    /// Protobuf messages travel as base64 of their bytes inside a JSON wrapper, the same form for
    /// responses and events.
    /// </summary>
    private static JsonNode? ToProtoPayload<TMessage>(TMessage message) where TMessage : IMessage<TMessage> =>
        LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload { DataBase64 = ToBase64(message) });

    private static string ToBase64<TMessage>(TMessage message) where TMessage : IMessage<TMessage> =>
        Convert.ToBase64String(message.ToByteArray());

    /// <summary>
    /// Writes a relay event to the log at its severity and hands it to the relay monitor.
    /// </summary>
    private Task LogRelayEventAsync(
        string eventType,
        string severity,
        string? message,
        string? connectionId,
        string? leaseId,
        string? sharedKey,
        string? requestId,
        string? operation,
        bool? success,
        string? error,
        string? upstreamEventName,
        int? targetLeaseCount,
        string? payloadJson)
    {
        // The severity string is parsed case-insensitively into a LogLevel, so "Debug" logs at
        // Debug; an unknown string logs at Information.
        logger.Log(
            Enum.TryParse<LogLevel>(severity, true, out var level) ? level : LogLevel.Information,
            "{EventType} {Message} connection {ConnectionId} lease {LeaseId} request {RequestId} {Operation} {Error}",
            eventType, message, connectionId, leaseId, requestId, operation, error);
        // With no monitor the method returns a completed task, so callers can always await it;
        // each event carries a fresh metrics snapshot.
        return relayMonitor?.PublishAsync(new RelayMonitorEventMessage
        {
            EventType = eventType,
            Severity = severity,
            Message = message,
            ConnectionId = connectionId,
            LeaseId = leaseId,
            SharedKey = sharedKey,
            RequestId = requestId,
            Operation = operation,
            Success = success,
            Error = error,
            UpstreamEventName = upstreamEventName,
            TargetLeaseCount = targetLeaseCount,
            PayloadJson = payloadJson,
            Metrics = GetMonitorMetricsSnapshot(),
            Clients = []
        }) ?? Task.CompletedTask;
    }

    /// <summary>
    /// A null payload, or one that deserializes to null, throws InvalidOperationException naming
    /// the operation, which is answered as BROKER_RELAY_REQUEST_FAILED.
    /// </summary>
    private static TPayload DeserializePayload<TPayload>(JsonNode? payload, string name) =>
        (payload is null ? default : LiveBrokerJson.Deserialize<TPayload>(payload))
        ?? throw new InvalidOperationException(name + " payload is required.");

    /// <summary>Masks access and refresh token values.</summary>
    private static string SanitizeForLog(string text) => SecretTokenPattern.Replace(text, "$1$2=***");

    /// <summary>
    /// Text within the limit is returned unchanged; longer text keeps its first maximumLength
    /// characters.
    /// </summary>
    private static string Truncate(string text, int maximumLength) =>
        text.Length <= maximumLength ? text : text[..maximumLength];
}
