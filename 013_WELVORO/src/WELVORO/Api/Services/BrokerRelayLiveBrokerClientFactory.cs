/*
 * Creates live broker clients that reach the broker through a relay, one WebSocket per client,
 * exchanging JSON envelopes matched by request id. ConnectAsync opens the socket, starts a
 * background receive loop and sends the connect request, whose answer supplies the account fields
 * and the lease id that every later request carries. Every operation goes through SendAsync, which
 * registers a completion source in the shared pending dictionary before sending. ReceiveAsync
 * completes it when the answer arrives, or fails all waiters when the socket ends. Protobuf
 * messages travel as base64 text inside the JSON payloads.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Google.Protobuf;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Security;

namespace WELVORO.Api.Services;

/// <summary>
/// Opens live broker clients through the broker manager's relay (part 018): one WebSocket a client,
/// at the address of the LiveBrokerRelay settings and the manager's relay path (BrokerManager:WebSocketPath), speaking the relay's request, response and event
/// envelopes (connect hands out a lease, every later request runs on it, disconnect releases it).
/// </summary>
public sealed class BrokerRelayLiveBrokerClientFactory
{
    private readonly LiveBrokerRelayConfiguration _relay;
    private readonly string _webSocketPath;

    public BrokerRelayLiveBrokerClientFactory(LiveBrokerRelayConfiguration relay, string? webSocketPath = null)
    {
        _relay = relay;
        // A null, empty or whitespace path falls back to "/ws".
        _webSocketPath = string.IsNullOrWhiteSpace(webSocketPath) ? "/ws" : webSocketPath;
    }

    /// <summary>
    /// Each call validates the relay settings again and returns a new, unconnected client, so
    /// ConnectAsync must run before any other operation. The path resolves against the validated
    /// base address, so a path starting with '/' replaces any path the base holds.
    /// </summary>
    public ILiveBrokerClient Create(LiveBrokerConnectRequest connectRequest) =>
        new BrokerRelayLiveBrokerClient(_relay, new Uri(LiveBrokerRelayClientSecurity.ValidateWebSocketConfiguration(_relay), _webSocketPath), connectRequest);
}

/// <summary>A live broker client whose broker connection is a lease on the broker manager's relay.</summary>
public sealed class BrokerRelayLiveBrokerClient : ILiveBrokerClient
{
    private readonly LiveBrokerRelayConfiguration _relay;
    private readonly Uri _relayUri;
    private readonly LiveBrokerConnectRequest _connectRequest;
    /// <summary>
    /// Holds requests awaiting their answer, keyed by the id SendAsync generates. SendAsync adds
    /// and removes entries, ReceiveAsync completes them, and Dispose or the end of the receive loop
    /// fails the rest.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<LiveBrokerWsResponse>> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// ClientWebSocket allows one send at a time, so concurrent operations take this lock around
    /// the send only.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _closing = new();
    private ClientWebSocket? _socket;
    /// <summary>
    /// Null until the connect answer arrives, so the connect request itself goes out without a
    /// lease; the receive loop clears it when the socket ends.
    /// </summary>
    private string? _leaseId;
    private long _requestSequence;

    public BrokerRelayLiveBrokerClient(LiveBrokerRelayConfiguration relay, Uri relayUri, LiveBrokerConnectRequest connectRequest)
    {
        _relay = relay;
        _relayUri = relayUri;
        _connectRequest = connectRequest;
    }

    public bool IsConnected => _leaseId is not null && _socket?.State == WebSocketState.Open;

    public long AccountId { get; private set; }

    public string? AccountIdentifier { get; private set; }

    public EntryProtectionCapabilities EntryProtectionCapabilities { get; private set; }

    public event EventHandler<ProtoOASpotEvent>? SpotEventReceived;

    public event EventHandler<ProtoOAExecutionEvent>? ExecutionEventReceived;

    public event EventHandler<ProtoOAOrderErrorEvent>? OrderErrorEventReceived;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        var socket = new ClientWebSocket();
        // Options must be set before the socket starts connecting.
        LiveBrokerRelayClientSecurity.ConfigureWebSocketOptions(socket.Options, _relay, _relayUri);
        await socket.ConnectAsync(_relayUri, cancellationToken).ConfigureAwait(false);
        // Stored before the connect request, because SendAsync throws while the field is null.
        _socket = socket;
        // The loop must run before the first request, or the connect answer would never reach its
        // waiter. It watches the client's closing token, not the caller's, so cancelling the
        // connect does not stop it.
        _ = Task.Run(() => ReceiveAsync(socket, _closing.Token), CancellationToken.None);
        // A relay failure surfaces as InvalidOperationException from SendAsync, and a success
        // without payload as InvalidDataException.
        var connected = LiveBrokerJson.Deserialize<LiveBrokerConnectResponse>(await SendAsync(LiveBrokerOperations.Connect, LiveBrokerJson.SerializeToNode(_connectRequest), cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Broker relay connect answered without a payload."))!;
        AccountId = connected.AccountId;
        // AccountCode wins; otherwise a positive AccountId becomes invariant text, so 12345 gives
        // "12345", and zero or a negative id leaves the identifier null.
        AccountIdentifier = connected.AccountCode ?? (connected.AccountId > 0 ? connected.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        EntryProtectionCapabilities = connected.EntryProtectionCapabilities;
        // The lease is set last, so IsConnected turns true only once the account fields are
        // filled.
        _leaseId = connected.LeaseId;
    }

    /// <summary>
    /// The answer's DataBase64 field is base64-decoded and parsed as the protobuf response; a
    /// missing payload or field throws InvalidDataException.
    /// </summary>
    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken cancellationToken = default) =>
        ProtoOAReconcileRes.Parser.ParseFrom(ProtoBytes(await SendAsync(LiveBrokerOperations.Reconcile, null, cancellationToken).ConfigureAwait(false)));

    public async Task<long?> GetSymbolIdAsync(string symbolName, CancellationToken cancellationToken = default) =>
        Read<LiveBrokerSymbolIdResponse>(await SendAsync(LiveBrokerOperations.GetSymbolId, LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolIdRequest { SymbolName = symbolName }), cancellationToken).ConfigureAwait(false)).SymbolId;

    public async Task<string?> GetSymbolNameAsync(long symbolId, CancellationToken cancellationToken = default) =>
        Read<LiveBrokerSymbolNameResponse>(await SendAsync(LiveBrokerOperations.GetSymbolName, LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolRequest { SymbolId = symbolId }), cancellationToken).ConfigureAwait(false)).SymbolName;

    /// <summary>
    /// The returned task finishes when the relay acknowledges the subscription; any answer payload
    /// is ignored.
    /// </summary>
    public Task SubscribeSpotsAsync(IEnumerable<long> symbolIds, bool includeTimestamp = true, CancellationToken cancellationToken = default) =>
        SendAsync(LiveBrokerOperations.SubscribeSpots, LiveBrokerJson.SerializeToNode(new LiveBrokerSubscribeRequest { SymbolIds = symbolIds.ToList(), IncludeTimestamp = includeTimestamp }), cancellationToken);

    /// <summary>
    /// Each history entry is a base64 string, decoded and parsed into its own protobuf order,
    /// keeping the relay's order.
    /// </summary>
    public async Task<IReadOnlyList<ProtoOAOrder>> GetOrderHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        Read<LiveBrokerOrderHistoryResponse>(await SendAsync(LiveBrokerOperations.GetOrderHistory, LiveBrokerJson.SerializeToNode(new LiveBrokerHistoryRequest { FromTimestamp = fromTimestamp, ToTimestamp = toTimestamp, Limit = limit }), cancellationToken).ConfigureAwait(false))
            .OrdersBase64.Select(order => ProtoOAOrder.Parser.ParseFrom(Convert.FromBase64String(order))).ToList();

    public async Task<IReadOnlyList<ProtoOADeal>> GetRecentDealHistoryAsync(long fromTimestamp, long toTimestamp, int limit = 250, CancellationToken cancellationToken = default) =>
        Read<LiveBrokerDealHistoryResponse>(await SendAsync(LiveBrokerOperations.GetDealHistory, LiveBrokerJson.SerializeToNode(new LiveBrokerHistoryRequest { FromTimestamp = fromTimestamp, ToTimestamp = toTimestamp, Limit = limit }), cancellationToken).ConfigureAwait(false))
            .DealsBase64.Select(deal => ProtoOADeal.Parser.ParseFrom(Convert.FromBase64String(deal))).ToList();

    public async Task<ProtoOAExpectedMarginRes> GetExpectedMarginAsync(long symbolId, IReadOnlyCollection<long> volumeLots, CancellationToken cancellationToken) =>
        ProtoOAExpectedMarginRes.Parser.ParseFrom(ProtoBytes(await SendAsync(LiveBrokerOperations.GetExpectedMargin, LiveBrokerJson.SerializeToNode(new LiveBrokerExpectedMarginRequest { SymbolId = symbolId, Volumes = volumeLots.ToList() }), cancellationToken).ConfigureAwait(false)));

    /// <summary>
    /// The null-forgiving operator has no runtime effect: a null entryProtection is serialized as
    /// null.
    /// </summary>
    public async Task<ProtoOAExecutionEvent> PlaceMarketOrderAsync(long symbolId, ProtoOATradeSide side, long volume, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) =>
        ProtoOAExecutionEvent.Parser.ParseFrom(ProtoBytes(await SendAsync(LiveBrokerOperations.PlaceMarketOrder, LiveBrokerJson.SerializeToNode(new LiveBrokerPlaceMarketOrderRequest
        {
            SymbolId = symbolId, Side = (int)side, Volume = volume, Label = label, Comment = comment, EntryProtection = entryProtection!, EnableExtendedHours = enableExtendedHours
        }), cancellationToken).ConfigureAwait(false)));

    public async Task<ProtoOAExecutionEvent> PlacePendingOrderAsync(long symbolId, ProtoOAOrderType orderType, ProtoOATradeSide side, long volume, double? limitPrice = null, double? stopPrice = null, string? label = null, string? comment = null, BrokerEntryProtection? entryProtection = null, bool? enableExtendedHours = null, CancellationToken cancellationToken = default) =>
        ProtoOAExecutionEvent.Parser.ParseFrom(ProtoBytes(await SendAsync(LiveBrokerOperations.PlacePendingOrder, LiveBrokerJson.SerializeToNode(new LiveBrokerPlacePendingOrderRequest
        {
            SymbolId = symbolId, OrderType = (int)orderType, Side = (int)side, Volume = volume, LimitPrice = limitPrice, StopPrice = stopPrice,
            Label = label, Comment = comment, EntryProtection = entryProtection!, EnableExtendedHours = enableExtendedHours
        }), cancellationToken).ConfigureAwait(false)));

    public async Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(long positionId, double? stopLoss = null, double? takeProfit = null, bool clearStopLoss = false, bool clearTakeProfit = false, CancellationToken cancellationToken = default) =>
        ProtoOAExecutionEvent.Parser.ParseFrom(ProtoBytes(await SendAsync(LiveBrokerOperations.AmendPositionProtection, LiveBrokerJson.SerializeToNode(new LiveBrokerAmendPositionProtectionRequest
        {
            PositionId = positionId, StopLoss = stopLoss, TakeProfit = takeProfit, ClearStopLoss = clearStopLoss, ClearTakeProfit = clearTakeProfit
        }), cancellationToken).ConfigureAwait(false)));

    public Task ResetSimulationStateAsync(CancellationToken cancellationToken = default) =>
        SendAsync(LiveBrokerOperations.ResetSimulationState, null, cancellationToken);

    /// <summary>Releases the lease (best effort, within the request timeout) and closes the socket.</summary>
    public void Dispose()
    {
        // Clearing the field first makes a repeated Dispose return at once and makes new requests
        // fail as not connected.
        var socket = _socket;
        if (socket is null)
            return;
        _socket = null;
        try
        {
            if (_leaseId is not null && socket.State == WebSocketState.Open)
            {
                // The field is restored only for the disconnect request, since SendAsync reads it,
                // and then cleared again.
                _socket = socket;
                // Dispose is synchronous, so it blocks for at most RequestTimeoutSeconds. A
                // timeout just ends the wait, and a relay error is swallowed by the empty catch.
                SendAsync(LiveBrokerOperations.Disconnect, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(_relay.RequestTimeoutSeconds));
                _socket = null;
            }
        }
        catch (Exception)
        {
        }
        _leaseId = null;
        _closing.Cancel();
        socket.Abort();
        socket.Dispose();
        // Requests still waiting fail with ObjectDisposedException instead of running into their
        // timeout.
        foreach (var pending in _pending.Values)
            pending.TrySetException(new ObjectDisposedException(nameof(BrokerRelayLiveBrokerClient)));
    }

    private async Task<JsonNode?> SendAsync(string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        // The socket is captured once, so clearing the field later does not change which socket
        // this request uses.
        var socket = _socket ?? throw new InvalidOperationException("Broker relay client is not connected.");
        var requestId = "req-" + Interlocked.Increment(ref _requestSequence).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // RunContinuationsAsynchronously keeps the receive loop from running the caller's
        // continuation inline when it sets the result.
        var answer = new TaskCompletionSource<LiveBrokerWsResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so even a very fast answer finds its waiter.
        _pending[requestId] = answer;
        try
        {
            var message = Encoding.UTF8.GetBytes(LiveBrokerJson.Serialize(new LiveBrokerWsRequest
            {
                Type = LiveBrokerMessageTypes.Request, RequestId = requestId, Operation = operation, LeaseId = _leaseId, Payload = payload
            }));
            await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(message, WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
            // The wait ends with TimeoutException after RequestTimeoutSeconds, or with
            // OperationCanceledException on the caller's token. Either way the finally removes the
            // entry, and the receive loop drops any later answer.
            var response = await answer.Task.WaitAsync(TimeSpan.FromSeconds(_relay.RequestTimeoutSeconds), cancellationToken).ConfigureAwait(false);
            if (!response.Success)
                throw new InvalidOperationException($"Broker relay {operation} failed ({response.ErrorCode}): {response.Error}");
            return response.Payload;
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>Hands responses to their waiting requests and raises the relay's events.</summary>
    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // The buffer is only the chunk size; longer messages are assembled from several reads.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                    // A close frame ends the loop; the finally still clears the lease and fails
                    // the waiting requests.
                    if (received.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);
                // GetBuffer returns the whole backing array, so only Length bytes are decoded.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                var node = JsonNode.Parse(text);
                // An envelope typed as an event goes to RaiseEvent; anything else is read as a
                // response. A response whose id has no waiter, for example after a timeout, is
                // ignored.
                if (node?["type"]?.GetValue<string>() == LiveBrokerMessageTypes.Event)
                    RaiseEvent(LiveBrokerJson.Deserialize<LiveBrokerWsEvent>(text)!);
                else if (LiveBrokerJson.Deserialize<LiveBrokerWsResponse>(text) is { } response && _pending.TryGetValue(response.RequestId, out var waiting))
                    waiting.TrySetResult(response);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            // Whatever ended the loop, dropping the lease makes IsConnected false, and each
            // waiting request fails at once with WebSocketException.
            _leaseId = null;
            foreach (var pending in _pending.Values)
                pending.TrySetException(new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Broker relay connection closed."));
        }
    }

    private void RaiseEvent(LiveBrokerWsEvent relayEvent)
    {
        // Handlers run on the receive loop, so a slow handler delays every later answer and event;
        // an unknown event name is ignored.
        switch (relayEvent.EventName)
        {
            case LiveBrokerEvents.Spot:
                SpotEventReceived?.Invoke(this, ProtoOASpotEvent.Parser.ParseFrom(ProtoBytes(relayEvent.Payload)));
                break;
            case LiveBrokerEvents.Execution:
                ExecutionEventReceived?.Invoke(this, ProtoOAExecutionEvent.Parser.ParseFrom(ProtoBytes(relayEvent.Payload)));
                break;
            case LiveBrokerEvents.OrderError:
                OrderErrorEventReceived?.Invoke(this, ProtoOAOrderErrorEvent.Parser.ParseFrom(ProtoBytes(relayEvent.Payload)));
                break;
        }
    }

    private static T Read<T>(JsonNode? payload) =>
        LiveBrokerJson.Deserialize<T>(payload ?? throw new InvalidDataException("Broker relay answered without a payload."))!;

    private static byte[] ProtoBytes(JsonNode? payload) =>
        Convert.FromBase64String(Read<LiveBrokerProtoPayload>(payload).DataBase64 ?? throw new InvalidDataException("Broker relay answered without protobuf data."));
}
