/*
 * Relays two broker operations for a client session: reading the signed position for one symbol,
 * and reconciling the account. Both pass the session and operation to a helper, take the second
 * item of its result as the target, await a broker call, and return the outcome serialized as a
 * JSON node.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> RelayReadAccountPositionAsync(BrokerRelayClientSession? session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var accountPositions = B<ILiveBrokerAccountPositions>(this.B(session, operation).Item2, hd.jz.ag());
        var request = a<LiveBrokerSymbolRequest>(payload, hd.jz.Ct());
        // Symbol ids must be positive, so zero or negative ids fail before any broker call is
        // made.
        if (request.SymbolId <= 0L)
        {
            throw new ArgumentOutOfRangeException(hd.jz.ft(), request.SymbolId, hd.jz.fU());
        }

        var position = await accountPositions.ReadAccountPositionAsync(request.SymbolId, cancellationToken);

        // Symbol id and signed volume are copied unchanged; only the observation time passes
        // through a helper.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerAccountPositionDto
        {
            SymbolId = position.SymbolId,
            SignedVolume = position.SignedVolume,
            ObservedAtUtc = a(position.ObservedAtUtc)
        });
    }

    private async Task<JsonNode?> RelayReconcileAsync(BrokerRelayClientSession? session, string operation, CancellationToken cancellationToken)
    {
        var resolved = this.B(session, operation);
        var target = resolved.Item2;
        var response = await this.a(target, cancellationToken);
        // Protection orders are built from both the target and the reconcile response, so the
        // response has to be awaited first.
        var protectionOrders = this.A(target, response);

        return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload
        {
            DataBase64 = A<ProtoOAReconcileRes>(response),
            ProtectionOrders = protectionOrders
        });
    }
}
