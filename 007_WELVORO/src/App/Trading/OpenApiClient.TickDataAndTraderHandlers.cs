/*
 * Two request handlers, each parsing a protobuf payload, querying the venue and sending one
 * response tagged with the caller's clientMsgId. Tick data passes through a bounded queue and is
 * converted to provider prices with the symbol fetched first. Trader details go through
 * RequireTrader and get the resolved account id before sending.
 */
using WELVORO.Core;
using WELVORO.Data;
using Google.Protobuf;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    private async Task HandleGetTickDataAsync(ProtoMessage requestMessage, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOAGetTickDataReq request = ProtoOAGetTickDataReq.Parser.ParseFrom(requestMessage.Payload);
        Queue<(long, long)> list = new Queue<(long, long)>();
        bool hasMore = false;
        // The symbol is fetched before the loop because every tick's price conversion needs it.
        ProtoOASymbol protoOASymbol = await this.GetSymbolAsync(request.SymbolId, cancellationToken).ConfigureAwait(false);

        await foreach (var (timestamp, price) in this.venue.GetTickDataAsync(request.SymbolId, request.Type, request.FromTimestamp, request.ToTimestamp, cancellationToken).ConfigureAwait(false))
        {
            list.Enqueue((timestamp, ToProviderPrice(price, protoOASymbol)));
            // The venue yields oldest first, and the client pages backwards from toTimestamp, so
            // the reply keeps the newest TickDataLimit ticks (at least one) and HasMore tells that
            // older ones were left out.
            if (list.Count > Math.Max(this.options.TickDataLimit, 1))
            {
                // Example: with TickDataLimit 2 and ticks at 1, 2, 3, the third enqueue makes the
                // count 3, so tick 1 is dropped, leaving 2 and 3 with HasMore true.
                list.Dequeue();
                hasMore = true;
            }
        }

        ProtoOAGetTickDataRes message = new ProtoOAGetTickDataRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaGetTickDataRes,
            CtidTraderAccountId = this.ResolveAccountId(request.CtidTraderAccountId),
            HasMore = hasMore
        };
        // The queue keeps arrival order, so the ticks are added oldest first.
        message.TickData.AddRange(ToTickData(list));

        await this.SendPayloadAsync(message, ProtoOAPayloadType.ProtoOaGetTickDataRes, clientMsgId, cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleGetTraderAsync(ProtoMessage requestMessage, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOATraderReq request = ProtoOATraderReq.Parser.ParseFrom(requestMessage.Payload);
        ProtoOATrader trader = RequireTrader(await this.venue.GetTraderAsync(cancellationToken).ConfigureAwait(false));
        // Setting the id on the trader first lets the response's outer account id be copied from
        // it, so the two always match.
        trader.CtidTraderAccountId = this.ResolveAccountId(request.CtidTraderAccountId);

        await this.SendPayloadAsync(new ProtoOATraderRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaTraderRes,
            CtidTraderAccountId = trader.CtidTraderAccountId,
            Trader = trader
        }, ProtoOAPayloadType.ProtoOaTraderRes, clientMsgId, cancellationToken).ConfigureAwait(false);
    }
}
