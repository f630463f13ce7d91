/*
 * Handles two incoming Open API requests, closing a position and listing deals: each parses the
 * message payload, calls the venue, and replies under the account id from ResolveAccountId.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable {
    private async Task HandleClosePositionAsync(ProtoMessage message, string accessToken, CancellationToken ct)
    {
        var request = ProtoOAClosePositionReq.Parser.ParseFrom(message.Payload);
        // HasVolume separates an unset volume from an explicit zero; when unset, the venue
        // receives null.
        var evt = await venue.ClosePositionAsync(request.PositionId, request.HasVolume ? (long?)request.Volume : null, ct).ConfigureAwait(false);
        await SendExecutionEvent(evt, ResolveAccountId(request.CtidTraderAccountId), accessToken, ct).ConfigureAwait(false);
    }

    private async Task HandleDealListAsync(ProtoMessage message, string accessToken, CancellationToken ct)
    {
        var dealListRequest = ProtoOADealListReq.Parser.ParseFrom(message.Payload);
        var count = ClampMaxRows(dealListRequest, options.OrderHistoryLimit);
        // One row more than the limit is requested to detect further deals, e.g. count 50 asks for
        // 51; checked makes an int.MaxValue limit throw instead of wrapping.
        var grouped = await venue.GetRecentDealHistoryAsync(dealListRequest.FromTimestamp, dealListRequest.ToTimestamp, checked(count + 1), ct).ConfigureAwait(false);
        var hasMore = grouped.Count > count;
        var response = new ProtoOADealListRes {
            PayloadType = ProtoOAPayloadType.ProtoOaDealListRes,
            CtidTraderAccountId = ResolveAccountId(dealListRequest.CtidTraderAccountId),
            HasMore = hasMore
        };
        // Only count deals are sent; the extra row served only to set HasMore.
        response.Deal.AddRange(grouped.Take(count));
        await SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaDealListRes, accessToken, ct).ConfigureAwait(false);
    }
}
