/*
 * Both methods place an order for a client session against its coherent target and return the
 * broker's reply as base64-encoded protobuf inside a JSON payload node. Each resolves the target
 * and its authenticated connection, reads the request parameters, and hands a token-taking
 * delegate to PublishCoherentCtraderRequest along with markDispatched. Completion is recorded only
 * after that await returns.
 */
using WELVORO.Alpaca;
using WELVORO.CTrader;
using WELVORO.Core.LiveBroker;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    /// <summary>
    /// Places a pending order, with the order type taken from the request rather than fixed.
    /// </summary>
    private async Task<JsonNode> BeginCoherentPlacePendingOrder(BrokerRelayClientSession session, string requestId, JsonNode? parameters, CancellationToken cancellationToken, Action markDispatched)
    {
        var (target, authenticated) = ResolveCoherentTarget(session, requestId);
        var request = DeserializeParameter<LiveBrokerPlacePendingOrderRequest>(parameters, ProtoOAPayloadType.ProtoOaNewOrderReq);
        // Buy and Market are passed to ParseEnum as the fallback values for the side and order
        // type strings.
        var side = ParseEnum(request.Side, ProtoOATradeSide.Buy);
        var orderType = ParseEnum(request.OrderType, ProtoOAOrderType.Market);
        // When this is non-null, the order goes through the time-in-force call, which receives
        // TimeInForce but not EntryProtection or EnableExtendedHours. When it is null, the
        // client's own pending-order method receives those two instead.
        ILiveBrokerTimeInForceOrders? timeInForceBroker = ResolveTimeInForceBroker(authenticated.BrokerClient, request.TimeInForce, request.EntryProtection);
        var result = await PublishCoherentCtraderRequest(session, target, authenticated, ProtoOAPayloadType.ProtoOaNewOrderReq, cancellationToken, (token) => timeInForceBroker != null
            ? timeInForceBroker.PlaceOrderWithTimeInForceAsync(request.SymbolId, orderType, side, request.Volume, request.TimeInForce, request.LimitPrice, request.StopPrice, request.Label, request.Comment, token)
            : authenticated.BrokerClient.PlacePendingOrderAsync(request.SymbolId, orderType, side, request.Volume, request.LimitPrice, request.StopPrice, request.Label, request.Comment, request.EntryProtection, request.EnableExtendedHours, token), markDispatched);
        // This runs only if the awaited publish did not throw, so a failed order is never marked
        // completed.
        OnCoherentOrderCompleted(authenticated);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload { DataBase64 = SerializeMessageToBase64(result) });
    }

    private async Task<JsonNode> BeginCoherentPlaceMarketOrder(BrokerRelayClientSession session, string requestId, JsonNode? parameters, CancellationToken cancellationToken, Action markDispatched)
    {
        var (target, authenticated) = ResolveCoherentTarget(session, requestId);
        var request = DeserializeParameter<LiveBrokerPlaceMarketOrderRequest>(parameters, ProtoOAPayloadType.ProtoOaNewOrderReq);
        var side = ParseEnum(request.Side, ProtoOATradeSide.Buy);
        ILiveBrokerTimeInForceOrders? timeInForceBroker = ResolveTimeInForceBroker(authenticated.BrokerClient, request.TimeInForce, request.EntryProtection);
        var result = await PublishCoherentCtraderRequest(session, target, authenticated, ProtoOAPayloadType.ProtoOaNewOrderReq, cancellationToken, (token) => timeInForceBroker != null
            ? timeInForceBroker.PlaceOrderWithTimeInForceAsync(request.SymbolId, ProtoOAOrderType.Market, side, request.Volume, request.TimeInForce, null, null, request.Label, request.Comment, token)
            : authenticated.BrokerClient.PlaceMarketOrderAsync(request.SymbolId, side, request.Volume, request.Label, request.Comment, request.EntryProtection, request.EnableExtendedHours, token), markDispatched);
        OnCoherentOrderCompleted(authenticated);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload { DataBase64 = SerializeMessageToBase64(result) });
    }
}
