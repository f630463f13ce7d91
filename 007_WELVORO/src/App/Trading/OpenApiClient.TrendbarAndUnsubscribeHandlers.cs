/*
 * Handles two inbound Open API requests, historical trendbars and spot unsubscriptions. Each
 * parses the request payload, works through the venue, and replies with the matching response type
 * carrying the resolved account id and the caller's client message id.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;
using System.Text.Json;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    private async Task HandleGetTrendbarsAsync(ProtoMessage message, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOAGetTrendbarsReq request = ProtoOAGetTrendbarsReq.Parser.ParseFrom(message.Payload);
        // The symbol is fetched before any bars are read because each bar is denormalized against
        // it.
        ProtoOASymbol symbol = await this.GetSymbolAsync(request.SymbolId, cancellationToken).ConfigureAwait(false);
        ProtoOAGetTrendbarsRes response = new ProtoOAGetTrendbarsRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaGetTrendbarsRes,
            CtidTraderAccountId = this.ResolveAccountId(request.CtidTraderAccountId),
            Period = request.Period,
            SymbolId = request.SymbolId,
            Timestamp = request.FromTimestamp
        };
        int limitedCount = OpenApiClient.ClampTrendbarCount(request, this.options.TrendbarsLimit);
        await foreach (ProtoOATrendbar trendbar in this.venue.GetTrendbarsAsync(request.SymbolId, request.Period, request.FromTimestamp, request.ToTimestamp, cancellationToken).ConfigureAwait(false))
        {
            // Checking before adding caps the list at limitedCount, and breaking ends the venue
            // enumeration early; with a limit of 3, the fourth bar triggers the break, and a limit
            // of 0 or less sends no bars.
            if (response.Trendbar.Count >= limitedCount)
            {
                break;
            }
            response.Trendbar.Add(OpenApiClient.DenormalizeTrendbar(trendbar, symbol));
        }
        await this.SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaGetTrendbarsRes, clientMsgId, cancellationToken).ConfigureAwait(false);
    }
    private async Task HandleUnsubscribeSpotsAsync(ProtoMessage message, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOAUnsubscribeSpotsReq request = ProtoOAUnsubscribeSpotsReq.Parser.ParseFrom(message.Payload);
        // Repeated ids in the request are sent to the venue only once.
        List<long> symbolIds = Enumerable.ToList(Enumerable.Distinct((IEnumerable<long>)request.SymbolId));
        await this.venue.UnsubscribeSpotsAsync(symbolIds, cancellationToken).ConfigureAwait(false);
        // Entries keyed by these symbol ids are dropped only after the venue call returns, so if
        // it throws, the map is untouched and no response is sent.
        foreach (long symbolId in symbolIds)
        {
            this.accountIds.Remove(symbolId);
        }
        await this.SendPayloadAsync((IMessage) new ProtoOAUnsubscribeSpotsRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaUnsubscribeSpotsRes,
            CtidTraderAccountId = this.ResolveAccountId(request.CtidTraderAccountId)
        }, ProtoOAPayloadType.ProtoOaUnsubscribeSpotsRes, clientMsgId, cancellationToken).ConfigureAwait(false);
    }
}
