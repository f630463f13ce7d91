/*
 * Disposes the client's resources, caches symbol details fetched from the venue, and handles amend
 * requests for pending orders. The amend handler parses the request and reconciles with the venue
 * to find the order. It then checks that the request's price fields fit the order's type and
 * derives a limit price for stop-limit orders from slippage points and symbol digits. Finally it
 * forwards the amendment and reports the resulting execution. The symbol cache is shared state,
 * filled lazily on first lookup.
 */
namespace App.Trading;


using Google.Protobuf;

using Localization;

using OpenAPI.Net;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        // The token source is cancelled first and disposed last, because calling Cancel on a
        // disposed source throws.
        this.cancellation.Cancel();
        this.stream?.Dispose();
        this.client.Dispose();
        this.cancellation.Dispose();
        await ValueTask.CompletedTask;
    }

    private async Task<ProtoOASymbol?> GetSymbolAsync(
        long symbolId,
        CancellationToken token)
    {
        if (this.symbolsById.TryGetValue(symbolId, out var symbol)) return symbol;
        symbol = await this.venue.GetSymbolDetailsAsync(symbolId, token).ConfigureAwait(false);
        // Only non-null results are cached, so a symbol the venue does not return is requested
        // again on every call.
        if (symbol != null) this.symbolsById[symbolId] = symbol;
        return symbol;
    }

    private async Task HandleAmendOrderAsync(
        ProtoMessage message,
        string clientMsgId,
        CancellationToken token)
    {
        var request = ProtoOAAmendOrderReq.Parser.ParseFrom(message.Payload);

        var reconcile = await this.venue.ReconcileAsync(token).ConfigureAwait(false);
        // SingleOrDefault throws if reconciliation returns two orders with this id; no match gives
        // null and an error reply rather than an exception.
        var order = reconcile.Order.SingleOrDefault(candidate => candidate.OrderId == request.OrderId);
        if (order == null)
        {
            await this.SendErrorAsync(clientMsgId, StringTable.LoadString586(), $"cTrader reconciliation did not return order {request.OrderId} for SL/TP amendment.", token).ConfigureAwait(false);
            return;
        }
        // The trade side is needed below to pick the direction of the stop-limit slippage offset.
        if (order.TradeData == null || order.TradeData.TradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell))
            throw new InvalidDataException($"cTrader reconciliation order {request.OrderId} has no trade data for SL/TP amendment.");

        double? limitPrice;
        double? stopPrice;
        switch (order.OrderType)
        {
            case ProtoOAOrderType.Limit:
                if (!request.HasLimitPrice || request.HasStopPrice || request.HasSlippageInPoints) throw new InvalidDataException("cTrader SL/TP order amendment for a limit order requires limitPrice.");
                limitPrice = request.LimitPrice;
                stopPrice = null;
                break;
            case ProtoOAOrderType.Stop:
                if (request.HasLimitPrice || !request.HasStopPrice || request.HasSlippageInPoints) throw new InvalidDataException("cTrader SL/TP order amendment for a stop order requires stopPrice.");
                limitPrice = null;
                stopPrice = request.StopPrice;
                break;
            case ProtoOAOrderType.StopLimit:
                // A stop-limit amendment must supply stopPrice and positive slippage but no limit
                // price, because the limit is computed from them.
                if (request.HasLimitPrice || !request.HasStopPrice || !request.HasSlippageInPoints || request.SlippageInPoints <= 0)
                    throw new InvalidDataException("cTrader SL/TP order amendment for a stop-limit order requires stopPrice and limitPrice.");
                var symbol = await this.GetSymbolAsync(order.TradeData.SymbolId, token).ConfigureAwait(false);
                if (symbol == null) throw new InvalidDataException($"cTrader symbol details for {order.TradeData.SymbolId} are required to convert amendment slippage points into a limit price.");
                // Points are scaled by the symbol's digits: with Digits 5 and 20 points, 20 ×
                // 10^-5 = 0.0002, so a buy at stop 1.1000 gets limit 1.1002 and a sell gets
                // 1.0998.
                var slippagePrice = request.SlippageInPoints * Math.Pow(10d, -symbol.Digits);
                stopPrice = request.StopPrice;
                limitPrice = order.TradeData.TradeSide == ProtoOATradeSide.Buy ? request.StopPrice + slippagePrice : request.StopPrice - slippagePrice;
                // Catches a sell whose slippage reaches or exceeds the stop price, which would
                // give a zero or negative limit.
                if (!double.IsFinite(limitPrice.Value) || limitPrice.Value <= 0d)
                    throw new InvalidDataException("cTrader limit amendment returned non-finite limit price.");
                break;
            default:
                throw new InvalidDataException($"cTrader SL/TP order amendment returned unsupported order type {order.OrderType}.");
        }

        var execution = await this.venue.AmendPendingOrderAsync(request.OrderId, limitPrice, stopPrice, token).ConfigureAwait(false);
        // The reply echoes clientMsgId so the caller can match the execution to its request.
        await this.SendExecutionEvent(execution, this.ResolveAccountId(request.CtidTraderAccountId), clientMsgId, token).ConfigureAwait(false);
    }
}
