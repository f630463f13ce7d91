/*
 * Relays client requests for trendbars, trade ticks and trader data to the broker session found
 * from the client session and relay path, and returns each result as JSON. The trendbar and tick
 * handlers parse the JSON body into a typed request and validate it before calling the broker.
 * Tick data is streamed, checked tick by tick and then built into a page.
 */
using System.Text.Json.Nodes;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.MarketData;

namespace WELVORO.BrokerManager.Services;

public sealed partial class BrokerRelayService : IDisposable
{
    private async Task<JsonNode?> RelayTrendbarsBatchAsync(BrokerRelayClientSession session, string relayPath, JsonNode? jsonBody, CancellationToken ct)
    {
        JsonNode? result = null;
        var (_, brokerSession) = GetBrokerSession(session, relayPath);
        var request = GetPayload<LiveBrokerTrendbarsRequest>(jsonBody, hd.jz.Ce());
        // Range and page size are checked before the broker is contacted, so a bad request fails
        // without a broker call.
        ValidatePageRange(request.FromTimestamp, request.ToTimestamp, request.PageSize, 0);
        var period = ParseEnumValue<ProtoOATrendbarPeriod>(request.Period, hd.jz.GE());

        result = await RunBrokerRequestAsync(brokerSession, hd.jz.Ce(), innerCt => brokerSession.BrokerClient.GetTrendbarsAsync(symbolId: request.SymbolId, period: period, fromTimestamp: request.FromTimestamp, toTimestamp: request.ToTimestamp, ct: innerCt), ct);

        return result;
    }

    private async Task<JsonNode?> RelayTradeTicksPageAsync(BrokerRelayClientSession session, string relayPath, JsonNode? jsonBody, CancellationToken ct)
    {
        var (_, brokerSession) = GetBrokerSession(session, relayPath);
        var tradeTickHistory = RequireBrokerCapability<ILiveBrokerTradeTickHistory>(brokerSession, hd.jz.bh());

        var request = GetPayload<LiveBrokerTradeTicksRequest>(jsonBody, hd.jz.GC());
        try { request.Validate(); }
        catch (InvalidDataException ex) { throw new InvalidOperationException(hd.jz.Gc() + ex.Message); }

        var ticks = new List<TradePrint>();
        long? previousTimestamp = null;
        await foreach (var tick in tradeTickHistory.GetTradeTicksAsync(request.SymbolId, request.FromTimestamp, request.ToTimestamp, ct))
        {
            // Bounds are inclusive, so ticks stamped exactly at FromTimestamp or ToTimestamp are
            // accepted.
            if (tick.TimestampUnixMilliseconds < request.FromTimestamp || tick.TimestampUnixMilliseconds > request.ToTimestamp)
                throw new InvalidDataException(hd.jz.GD());

            // Equal timestamps pass and only a decrease throws; the first tick has no predecessor
            // to compare.
            if (previousTimestamp.HasValue && tick.TimestampUnixMilliseconds < previousTimestamp.Value)
                throw new InvalidDataException(hd.jz.Gd());

            previousTimestamp = tick.TimestampUnixMilliseconds;
            ticks.Add(tick);
        }

        // All streamed ticks are held in memory before the page is built.
        var response = LiveBrokerTradeTicksResponse.BuildPage(request, ticks, 5000);
        response.Validate(request);
        return LiveBrokerJson.SerializeToNode(response);
    }

    private async Task<JsonNode?> RelayTraderAsync(BrokerRelayClientSession session, string relayPath, CancellationToken ct)
    {
        var trader = await GetBrokerSession(session, relayPath).Item2.BrokerClient.GetTraderAsync(ct);
        // A null trader still yields a payload, with DataBase64 set to null.
        return LiveBrokerJson.SerializeToNode(new LiveBrokerProtoPayload { DataBase64 = trader == null ? null : ToBase64(trader) });
    }
}
