/*
 * Serves four account requests. Each parses the protobuf payload from the incoming ProtoMessage,
 * calls the venue, and replies with the same clientMsgId. Amend and cancel pass the venue's
 * execution event to SendExecutionEvent. Asset list and cash-flow history build a response message
 * themselves and send it through SendPayloadAsync. Every reply carries the account id from
 * ResolveAccountId.
 */
using Google.Protobuf;
using OpenAPI.Net;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    private async Task HandleAmendPositionSltpAsync(ProtoMessage message, string clientMsgId, CancellationToken ct)
    {
        var request = ProtoOAAmendPositionSLTPReq.Parser.ParseFrom(message.Payload);
        // Unset protobuf scalar fields read as zero, so the Has checks pass an unset stop loss or
        // take profit as null rather than a price of 0.
        var executionEvent = await venue.AmendPositionProtectionAsync(
                request.PositionId,
                request.HasStopLoss ? request.StopLoss : null,
                request.HasTakeProfit ? request.TakeProfit : null,
                false,
                false,
                ct)
            .ConfigureAwait(false);

        await SendExecutionEvent(executionEvent, ResolveAccountId(request.CtidTraderAccountId), clientMsgId, ct)
            .ConfigureAwait(false);
    }

    private async Task HandleAssetListAsync(ProtoMessage message, string clientMsgId, CancellationToken ct)
    {
        var request = ProtoOAAssetListReq.Parser.ParseFrom(message.Payload);
        var response = new ProtoOAAssetListRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaAssetListRes,
            CtidTraderAccountId = ResolveAccountId(request.CtidTraderAccountId)
        };

        var trader = RequireTrader(await venue.GetTraderAsync(ct).ConfigureAwait(false));
        // A missing deposit asset id, or one of zero or below, throws before a response is sent,
        // so this request gets no reply payload.
        if (!trader.HasDepositAssetId || trader.DepositAssetId <= 0)
        {
            throw new InvalidDataException(global::Localization.StringTable.LoadString596());
        }

        // The currency is trimmed and upper-cased, so " eur" becomes "EUR". It fills both Name and
        // DisplayName.
        var currency = (await venue.GetAccountCurrencyAsync(ct).ConfigureAwait(false))
            .Trim().ToUpperInvariant();
        // The list holds exactly one asset, the account's deposit asset.
        response.Asset.Add(new ProtoOAAsset
        {
            AssetId = trader.DepositAssetId,
            Name = currency,
            DisplayName = currency
        });

        await SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaAssetListRes, clientMsgId, ct)
            .ConfigureAwait(false);
    }

    private async Task HandleCancelOrderAsync(ProtoMessage message, string clientMsgId, CancellationToken ct)
    {
        var request = ProtoOACancelOrderReq.Parser.ParseFrom(message.Payload);
        var executionEvent = await venue.CancelOrderAsync(request.OrderId, ct).ConfigureAwait(false);

        await SendExecutionEvent(executionEvent, ResolveAccountId(request.CtidTraderAccountId), clientMsgId, ct)
            .ConfigureAwait(false);
    }

    private async Task HandleCashFlowHistoryAsync(ProtoMessage message, string clientMsgId, CancellationToken ct)
    {
        var request = ProtoOACashFlowHistoryListReq.Parser.ParseFrom(message.Payload);
        // Both timestamps go to the venue unchanged, with no range check here.
        var entries = await venue
            .GetCashFlowHistoryAsync(request.FromTimestamp, request.ToTimestamp, ct)
            .ConfigureAwait(false);

        var response = new ProtoOACashFlowHistoryListRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaCashFlowHistoryListRes,
            CtidTraderAccountId = ResolveAccountId(request.CtidTraderAccountId)
        };
        // Entries keep the order in which the venue returned them.
        response.DepositWithdraw.AddRange(entries);

        await SendPayloadAsync(
                response,
                ProtoOAPayloadType.ProtoOaCashFlowHistoryListRes,
                clientMsgId,
                ct)
            .ConfigureAwait(false);
    }
}
