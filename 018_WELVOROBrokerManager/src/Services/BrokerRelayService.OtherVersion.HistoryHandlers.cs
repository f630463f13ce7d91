/*
 * Relay operations for broker history, symbol lookups and tick data: each handler resolves the
 * broker for the client session, reads the payload into a typed request and serializes the broker
 * client's answer back to a JsonNode. History, deal-history and fresh tick-data calls run through
 * ExecuteBrokerCallAsync, while symbol lookups call the broker client directly with the caller's
 * token. Tick data is the only path that takes the shared _historyGate, and continuation pages
 * skip the gate entirely.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> HandleDealHistoryAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var broker = this.ResolveBroker(session, operation).Item2;
        // The broker client must also implement the readable deal-history source for ProtoOADeal;
        // this check runs before the payload is read, so an unsupported broker fails even when the
        // payload is valid.
        var source = broker.BrokerClient as ILiveBrokerReadableDealHistorySource<ProtoOADeal>
            ?? throw CreateBrokerException(broker, "Broker history adapter does not expose readable deal history.");
        var request = ReadRequest<LiveBrokerHistoryRequest>(payload, hd.jz.Cn());
        return await this.ExecuteBrokerCallAsync(
            broker,
            hd.jz.Cn(),
            async token => LiveBrokerJson.SerializeToNode(await source.GetHistoryWindowsAsync(request, token)),
            cancellationToken);
    }

    private async Task<JsonNode?> HandleHistoryAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        // Only the broker half of the resolved pair is needed here; the relay session is unused.
        var resolved = this.ResolveBroker(session, operation);
        var broker = resolved.Item2;
        var request = ReadRequest<LiveBrokerHistoryRequest>(payload, hd.jz.Cm());
        return await this.ExecuteBrokerCallAsync(
            broker,
            hd.jz.Cm(),
            async token => LiveBrokerJson.SerializeToNode(await broker.BrokerClient.GetHistoryAsync(request, token)),
            cancellationToken);
    }

    private async Task<JsonNode?> HandleSymbolDetailsAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var broker = this.ResolveBroker(session, operation).Item2;
        var request = ReadRequest<LiveBrokerSymbolRequest>(payload, hd.jz.CK());
        // Symbol lookups bypass ExecuteBrokerCallAsync and pass the caller's cancellation token
        // straight to the broker client.
        var symbol = await broker.BrokerClient.GetSymbolDetailsAsync(request.SymbolId, cancellationToken);
        // A null symbol becomes a payload with null DataBase64 rather than an exception, so
        // callers must check for that case.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload
        {
            DataBase64 = symbol is null ? null : EncodeProto(symbol)
        });
    }

    private async Task<JsonNode?> HandleSymbolIdAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var broker = this.ResolveBroker(session, operation).Item2;
        var request = ReadRequest<LiveBrokerSymbolIdRequest>(payload, hd.jz.Cf());
        var symbolId = await broker.BrokerClient.GetSymbolIdAsync(request.SymbolName, cancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolIdResponse
        {
            SymbolId = symbolId
        });
    }

    private async Task<JsonNode?> HandleSymbolNameAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var broker = this.ResolveBroker(session, operation).Item2;
        var request = ReadRequest<LiveBrokerSymbolRequest>(payload, hd.jz.Ga());
        var symbolName = await broker.BrokerClient.GetSymbolNameAsync(request.SymbolId, cancellationToken);
        return LiveBrokerJson.SerializeToNode(new LiveBrokerSymbolNameResponse
        {
            SymbolName = symbolName
        });
    }

    private async Task<JsonNode?> HandleTickDataAsync(BrokerRelayClientSession session, string operation, JsonNode? payload, CancellationToken cancellationToken)
    {
        var (relaySession, broker) = this.ResolveBroker(session, operation);
        var request = ReadRequest<LiveBrokerTickDataRequest>(payload, hd.jz.CF());
        // Validation runs before the enum parse, the gate and any broker call, so a bad range or
        // page size fails without queueing behind other history requests.
        ValidateTickDataRequest(
            request.FromTimestamp,
            request.ToTimestamp,
            request.PageSize,
            request.SkipAtFromTimestamp,
            request.ContinuationToken);
        var quoteType = ParseEnum<ProtoOAQuoteType>(request.QuoteType, hd.jz.GB());

        // Follow-up pages are served from state keyed by the session's lease id, without taking
        // the gate or calling the broker.
        if (!string.IsNullOrEmpty(request.ContinuationToken))
            return LiveBrokerJson.SerializeToNode(this.ContinueTickData(relaySession.LeaseId, request));

        var startedAt = Stopwatch.GetTimestamp();
        // The gate is acquired outside the try block, so Release in the finally only runs once the
        // gate is actually held.
        await this.AcquireHistoryGateAsync(cancellationToken);
        var waited = Stopwatch.GetElapsedTime(startedAt);
        // Waits at or above SlowHistoryGateWait are logged with the elapsed milliseconds, which
        // makes contention on the gate visible.
        if (waited >= SlowHistoryGateWait)
            _logger.LogInformation(hd.jz.Gb(), (long)waited.TotalMilliseconds, 4);

        try
        {
            return await this.ExecuteBrokerCallAsync(
                broker,
                hd.jz.CF(),
                token => this.FetchTickDataAsync(relaySession, broker, request, quoteType, token),
                cancellationToken);
        }
        finally
        {
            // Releasing in finally frees the gate even when the fetch throws or is cancelled, so
            // later tick-data requests are not left blocked.
            _historyGate.Release();
        }
    }
}
