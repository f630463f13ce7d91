/*
 * Answers three incoming request types: new order, order history and reconcile. Each handler
 * parses the message payload, calls the venue and sends the reply with the caller's clientMsgId so
 * the response can be matched to its request. The new-order path checks which protection fields
 * may be combined and converts them into a BrokerEntryProtection. For stop-limit orders it derives
 * the limit price from the stop price and the symbol's digits, then sends market and pending
 * orders to different venue calls.
 */
using WELVORO.Core.LiveBroker;

namespace App.Trading;

internal sealed partial class OpenApiClient : IAsyncDisposable
{
    private async Task HandleNewOrderAsync(ProtoMessage message, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOANewOrderReq request = ProtoOANewOrderReq.Parser.ParseFrom(message.Payload);
        // Market orders may not carry absolute stop-loss or take-profit prices; they can still use
        // relative distances.
        if (request.OrderType == ProtoOAOrderType.Market && (request.HasStopLoss || request.HasTakeProfit))
        {
            throw new InvalidDataException(global::Localization.StringTable.LoadString597());
        }
        // Relative and absolute protection are mutually exclusive, so at most one kind reaches the
        // venue.
        if ((request.HasRelativeStopLoss || request.HasRelativeTakeProfit) && (request.HasStopLoss || request.HasTakeProfit))
        {
            throw new InvalidDataException(global::Localization.StringTable.LoadString598());
        }
        BrokerEntryProtection protection;
        if (request.HasRelativeStopLoss || request.HasRelativeTakeProfit)
        {
            // Relative distances arrive as integers scaled by 100000, so a RelativeStopLoss of
            // 150000 becomes 1.5.
            decimal? relativeStopLoss = ((!request.HasRelativeStopLoss) ? default(decimal?) : new decimal?(decimal.Divide(request.RelativeStopLoss, 100000m)));
            decimal? relativeTakeProfit = ((!request.HasRelativeTakeProfit) ? default(decimal?) : new decimal?(decimal.Divide(request.RelativeTakeProfit, 100000m)));
            protection = BrokerEntryProtection.RelativeDistances(relativeStopLoss, relativeTakeProfit);
        }
        else if (!request.HasStopLoss && !request.HasTakeProfit)
        {
            // A null protection means the order is placed with no stop-loss or take-profit at all.
            protection = null;
        }
        else
        {
            decimal? stopLoss = ((!request.HasStopLoss) ? default(decimal?) : new decimal?((decimal)request.StopLoss));
            decimal? takeProfit = ((!request.HasTakeProfit) ? default(decimal?) : new decimal?((decimal)request.TakeProfit));
            protection = BrokerEntryProtection.AbsolutePrices(stopLoss, takeProfit);
        }
        // Non-stop-limit orders pass the request's own limit price through. For stop-limit orders
        // this value is replaced below.
        double? limitPrice = (request.HasLimitPrice ? new double?(request.LimitPrice) : default(double?));
        if (request.OrderType == ProtoOAOrderType.StopLimit)
        {
            // A stop-limit request must leave the limit price unset, because it is computed here.
            // It also needs a buy or sell side, a positive stop price and positive slippage.
            if (request.HasLimitPrice
                || request.TradeSide is not (ProtoOATradeSide.Buy or ProtoOATradeSide.Sell)
                || !request.HasStopPrice
                || !(request.StopPrice > 0.0)
                || !request.HasSlippageInPoints
                || request.SlippageInPoints <= 0)
            {
                throw new InvalidDataException(global::Localization.StringTable.LoadString599());
            }
            ProtoOASymbol symbol = await GetSymbolAsync(request.SymbolId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (symbol == null)
            {
                throw new InvalidDataException(global::Localization.StringTable.LoadString593() + request.SymbolId + global::Localization.StringTable.StringEntry101());
            }
            // With 5 digits the point size is 0.00001, so 20 slippage points give 0.0002. A buy
            // stop at 1.1000 then gets limit 1.1002, and a sell gets 1.0998.
            double pointSize = Math.Pow(10.0, -symbol.Digits);
            double slippage = request.SlippageInPoints * pointSize;
            limitPrice = ((request.TradeSide == ProtoOATradeSide.Buy) ? (request.StopPrice + slippage) : (request.StopPrice - slippage));
            // Subtracting slippage on a sell can reach zero or below, so such a result is rejected
            // rather than sent.
            if (!double.IsFinite(limitPrice.Value) || !(limitPrice.Value > 0.0))
            {
                throw new InvalidDataException(global::Localization.StringTable.LoadString600());
            }
        }
        // Market orders carry no limit or stop price. Every other order type goes to the
        // pending-order call with both prices.
        ProtoOAExecutionEvent executionEvent = ((request.OrderType == ProtoOAOrderType.Market) ? (await venue.PlaceMarketOrderAsync(request.SymbolId, request.TradeSide, request.Volume, request.HasLabel ? request.Label : null, request.HasComment ? request.Comment : null, protection, options.EnableExtendedHours, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) : (await venue.PlacePendingOrderAsync(request.SymbolId, request.OrderType, request.TradeSide, request.Volume, limitPrice, request.HasStopPrice ? request.StopPrice : default(double?), request.HasLabel ? request.Label : null, request.HasComment ? request.Comment : null, protection, options.EnableExtendedHours, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)));
        await SendExecutionEvent(executionEvent, ResolveAccountId(request.CtidTraderAccountId), clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task HandleOrderListAsync(ProtoMessage message, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOAOrderListReq request = ProtoOAOrderListReq.Parser.ParseFrom(message.Payload);
        // One order more than the limit is requested so that HasMore can be set without a second
        // query. checked makes a limit of int.MaxValue throw instead of wrapping.
        IReadOnlyList<ProtoOAOrder> orders = await venue.GetOrderHistoryAsync(request.FromTimestamp, request.ToTimestamp, checked(options.OrderHistoryLimit + 1), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        ProtoOAOrderListRes response = new ProtoOAOrderListRes
        {
            PayloadType = ProtoOAPayloadType.ProtoOaOrderListRes,
            CtidTraderAccountId = ResolveAccountId(request.CtidTraderAccountId),
            HasMore = orders.Count > options.OrderHistoryLimit
        };
        // With a limit of 100 and 101 orders returned, HasMore is true and only the first 100 are
        // sent.
        response.Order.AddRange(Enumerable.Take(orders, options.OrderHistoryLimit));
        await SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaOrderListRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task HandleReconcileAsync(ProtoMessage message, string clientMsgId, CancellationToken cancellationToken)
    {
        ProtoOAReconcileReq request = ProtoOAReconcileReq.Parser.ParseFrom(message.Payload);
        ProtoOAReconcileRes response = await venue.ReconcileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The venue builds the reconcile response itself, so the account id is overwritten with
        // the resolved one before sending.
        response.CtidTraderAccountId = ResolveAccountId(request.CtidTraderAccountId);
        await SendPayloadAsync(response, ProtoOAPayloadType.ProtoOaReconcileRes, clientMsgId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }
}
