/*
 * Fills and rejects orders for the partial OrderManager, both at bar close and on individual
 * ticks. The two market-order paths pick market orders for a symbol out of cpc within a time
 * window. They resolve one bid/ask quote, then validate, check margin and fill each order at a
 * spread-adjusted price. The pending path walks non-market orders: stop-limit orders go through
 * TryFillStopLimitOrder, which may trigger and replace the order, and the rest go through
 * GetFillPrice. Each public method returns early when csc is true or cpc is empty, and the close
 * and pending paths run ExpireOrdersThrough before any fill.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    public void ProcessNewOrdersAtClose(
        Bar bar,
        decimal? bidPrice,
        decimal? askPrice,
        DateTime? observationTime = null,
        decimal? observationSourcePrice = null)
    {
        // While csc is true, nothing is expired, quoted or filled.
        if (csc)
        {
            return;
        }

        var fillTime = observationTime ?? bar.EndTime;
        // Expiry runs before orders are collected, so it is applied through the fill time before
        // any order at that time is filled.
        ExpireOrdersThrough(bar.Symbol, fillTime);

        if (cpc.Count == 0)
        {
            return;
        }

        if (!cpc.TryGetValue(bar.Symbol, out var newOrders))
        {
            return;
        }

        // The accepted window runs from the earlier of bar end and fill time up to fill time.
        // Example: a bar ending 10:00 with an observation at 10:00:05 takes market orders
        // submitted from 10:00 to 10:00:05. Without observationTime, both bounds are bar.EndTime,
        // so only orders submitted exactly at bar end qualify.
        var previousFillTime = bar.EndTime <= fillTime ? bar.EndTime : fillTime;
        List<Order>? pendingOrders = null;
        foreach (var order in newOrders)
        {
            if (order.SubmittedTime <= fillTime
                && order.SubmittedTime >= previousFillTime
                && order.Type == OrderType.Market)
            {
                // The list is created lazily, so nothing is allocated when no order matches.
                pendingOrders ??= [];
                pendingOrders.Add(order);
            }
        }

        if (pendingOrders is null)
        {
            return;
        }

        // ObserveBarQuote gets true only when both bid and ask were supplied and the symbol's
        // spread model is SourceBidAsk.
        ObserveBarQuote(
            bar,
            bidPrice.HasValue
                && askPrice.HasValue
                && GetSpreadModel(bar.Symbol) == ExecutionSpreadModel.SourceBidAsk);
        (decimal Bid, decimal Ask) quote = observationSourcePrice.HasValue || bidPrice.HasValue || askPrice.HasValue
            ? ResolveExecutionQuote(
                bar.Symbol,
                observationSourcePrice ?? bar.Close,
                bidPrice,
                askPrice)
            : GetBarCloseQuote(bar);

        // One quote serves every order in this batch; when no source price, bid or ask is given,
        // the bar's close quote is used instead.
        foreach (var order in pendingOrders)
        {
            if (!TryValidateOrder(order, fillTime, out var rejectionReason))
            {
                RejectCloseOrder(order, rejectionReason!, fillTime);
                continue;
            }

            // Buys are priced off the ask and sells off the bid, then ApplySpread adjusts for
            // direction.
            var markPrice = order.IsBuy ? quote.Ask : quote.Bid;
            var fillPrice = ApplySpread(markPrice, order.Direction, order.Symbol);
            // Margin is checked against the spread-adjusted price, and only for symbols that
            // enforce entry margin.
            if (EnforcesEntryMargin(order.Symbol)
                && !HasSufficientMargin(order, fillPrice, out var marginRejectionReason))
            {
                RejectCloseOrder(order, marginRejectionReason!, fillTime);
                continue;
            }

            FillOrder(order, fillPrice, fillTime);
        }
    }

    /// <summary>
    /// Processes newly submitted market orders against the available tick quote
    /// without evaluating existing pending orders on the submission tick.
    /// </summary>
    public void ProcessNewMarketOrdersAtTick(
        Symbol symbol,
        DateTime fillTime,
        decimal fallbackPrice,
        decimal? bidPrice,
        decimal? askPrice)
    {
        if (csc)
        {
            return;
        }

        // cru is updated even when there are no orders to process.
        cru = fillTime;

        if (cpc.Count == 0)
        {
            return;
        }

        if (!cpc.TryGetValue(symbol, out var newOrders))
        {
            return;
        }

        List<Order>? marketOrders = null;
        foreach (var order in newOrders)
        {
            // Unlike the close path, there is no lower time bound: any market order submitted at
            // or before fillTime qualifies.
            if (order.Type == OrderType.Market && order.SubmittedTime <= fillTime)
            {
                marketOrders ??= [];
                marketOrders.Add(order);
            }
        }

        if (marketOrders is null)
        {
            return;
        }

        (decimal Bid, decimal Ask) quote = ResolveExecutionQuote(symbol, fallbackPrice, bidPrice, askPrice);
        foreach (var order in marketOrders)
        {
            if (!TryValidateOrder(order, fillTime, out var rejectionReason))
            {
                RejectCloseOrder(order, rejectionReason!, fillTime);
                continue;
            }

            var baseQuote = order.IsBuy ? quote.Ask : quote.Bid;
            var submissionPrice = ApplySpread(baseQuote, order.Direction, order.Symbol);
            if (EnforcesEntryMargin(order.Symbol)
                && !HasSufficientMargin(order, submissionPrice, out var marginRejectionReason))
            {
                RejectCloseOrder(order, marginRejectionReason!, fillTime);
                continue;
            }

            FillOrder(order, submissionPrice, fillTime);
        }
    }

    /// <summary>
    /// Processes resting non-market orders against the tick quote.
    /// </summary>
    public void ProcessPendingOrdersAtTick(
        Symbol symbol,
        DateTime tickTime,
        decimal fallbackPrice,
        decimal? bidPrice,
        decimal? askPrice,
        IReadOnlySet<long>? eligibleOrderIds = null)
    {
        if (csc)
        {
            return;
        }

        // cru must be set before the quote is resolved, because ResolveObservedExecutionPrices
        // records the quote under cru.
        cru = tickTime;
        var quote = ResolveObservedExecutionQuote(symbol, fallbackPrice, bidPrice, askPrice);
        ExpireOrdersThrough(symbol, tickTime);

        if (cpc.Count == 0)
        {
            return;
        }

        // The loop runs over the array obtained once here, before any trigger or fill in this
        // pass.
        var orders = GetPendingOrderSnapshot(symbol);

        for (var index = 0; index < orders.Length; index++)
        {
            var order = orders[index];
            if (order.Type == OrderType.Market)
            {
                continue;
            }

            // With HistoricalQuoteExecutionRequired, an order submitted exactly at tickTime can
            // fill on that tick; otherwise it must be submitted strictly earlier. Example: an
            // order submitted at 12:00:01 with tickTime 12:00:01 is evaluated only in the
            // historical case.
            var historicalQuote = HistoricalQuoteExecutionRequired;
            if (historicalQuote
                ? order.SubmittedTime > tickTime
                : order.SubmittedTime >= tickTime)
            {
                continue;
            }

            // A null eligibleOrderIds means every order is eligible.
            if (!(eligibleOrderIds?.Contains(order.Id) ?? true))
            {
                continue;
            }

            // Orders that fail validation here are skipped and stay pending, whereas the
            // market-order paths reject them.
            if (!TryValidateOrder(order, tickTime, out _))
            {
                continue;
            }

            // This returns false only for orders that are not stop-limit, which then use
            // GetFillPrice. A stop-limit order never reaches GetFillPrice, and when it cannot fill
            // its price stays null.
            if (!TryFillStopLimitOrder(
                order,
                quote.Bid,
                quote.Ask,
                tickTime,
                out var triggeredOrder,
                out var fillPrice))
            {
                fillPrice = GetFillPrice(order, quote.Bid, quote.Ask);
            }

            if (!fillPrice.HasValue)
            {
                continue;
            }

            // triggeredOrder may be the replacement from TriggerOrder, so the margin check and the
            // fill use it rather than the original.
            if (EnforcesEntryMargin(triggeredOrder.Symbol)
                && !HasSufficientMargin(triggeredOrder, fillPrice.Value, out var rejectionReason))
            {
                RejectCloseOrder(triggeredOrder, rejectionReason!, tickTime);
                continue;
            }

            FillOrder(triggeredOrder, fillPrice.Value, tickTime);
        }
    }

    /// <summary>
    /// Determines the fill price of a market, limit or stop-market order at the supplied quote.
    /// </summary>
    private decimal? GetFillPrice(Order order, decimal bid, decimal ask)
    {
        var quotePrice = order.IsBuy ? ask : bid;

        switch (order.Type)
        {
            case OrderType.Limit:
                if (!order.LimitPrice.HasValue)
                {
                    return null;
                }

                if (order.IsBuy)
                {
                    // A buy limit fills once the ask is at or below the limit; the spread-adjusted
                    // price is then passed to CapToLimitPrice with the limit.
                    if (ask <= order.LimitPrice.Value)
                    {
                        return CapToLimitPrice(
                            ApplySpread(ask, order.Direction, order.Symbol),
                            order.LimitPrice.Value,
                            true);
                    }

                    return null;
                }

                // A sell limit fills once the bid is at or above the limit.
                if (bid >= order.LimitPrice.Value)
                {
                    return CapToLimitPrice(
                        ApplySpread(bid, order.Direction, order.Symbol),
                        order.LimitPrice.Value,
                        false);
                }

                return null;

            case OrderType.StopMarket:
                if (!order.StopPrice.HasValue)
                {
                    return null;
                }

                // A triggered stop-market order fills at the spread-adjusted side price with no
                // limit applied.
                if (IsStopTriggered(order, quotePrice))
                {
                    return ApplySpread(quotePrice, order.Direction, order.Symbol);
                }

                return null;

            case OrderType.StopLimit:
                // Stop-limit orders are priced only in TryFillStopLimitOrder.
                return null;

            default:
                // Market orders and any other type fill at the side price plus spread.
                return ApplySpread(quotePrice, order.Direction, order.Symbol);
        }
    }

    /// <summary>
    /// Evaluates a stop-limit order against the supplied quote, triggering it
    /// when its stop price is reached.
    /// </summary>
    private bool TryFillStopLimitOrder(
        Order order,
        decimal bid,
        decimal ask,
        DateTime fillTime,
        out Order triggeredOrder,
        out decimal? fillPrice)
    {
        // These defaults are what the caller sees on every early return.
        triggeredOrder = order;
        fillPrice = null;

        if (order.Type != OrderType.StopLimit)
        {
            return false;
        }

        // Returning true for canceled orders, missing prices or an untriggered stop tells the
        // caller the order was handled, and the null fillPrice makes it skip the order.
        if (order.Status == OrderStatus.Canceled)
        {
            return true;
        }

        if (!order.StopPrice.HasValue || !order.LimitPrice.HasValue)
        {
            return true;
        }

        var tradePrice = order.IsBuy ? ask : bid;
        if (!IsStopTriggered(order, tradePrice))
        {
            return true;
        }

        // The order is triggered and replaced even when the limit cannot be met. Example: a buy
        // with stop 100 and limit 101 at an ask of 101.5 becomes triggered but receives no fill.
        triggeredOrder = TriggerOrder(order, fillTime);
        var limitPrice = order.LimitPrice.Value;
        var beyondLimit = triggeredOrder.IsBuy
            ? tradePrice > limitPrice
            : tradePrice < limitPrice;
        if (!beyondLimit)
        {
            fillPrice = CapToLimitPrice(
                ApplySpread(tradePrice, triggeredOrder.Direction, triggeredOrder.Symbol),
                limitPrice,
                triggeredOrder.IsBuy);
        }

        return true;
    }

    private (decimal Bid, decimal Ask) ResolveObservedExecutionQuote(
        Symbol symbol,
        decimal fallbackPrice,
        decimal? bidPrice,
        decimal? askPrice)
    {
        (decimal Bid, decimal Ask) quote = ResolveExecutionQuote(symbol, fallbackPrice, bidPrice, askPrice);
        // The resolved quote is recorded for the symbol at the time held in cru.
        ObserveResolvedExecutionPrices(symbol, cru, quote.Bid, quote.Ask);
        return quote;
    }

    private void CaptureStopReferenceQuote(Order order)
    {
        // Only stop-market and stop-limit orders get an entry in cpe.
        var isStopOrder = order.Type is OrderType.StopMarket or OrderType.StopLimit;
        if (!isStopOrder)
        {
            return;
        }

        // If crc holds no quote for the symbol, nothing is stored.
        if (!crc.TryGetValue(order.Symbol, out var quote))
        {
            return;
        }

        // Buys store the ask and sells store the bid, keyed by order id.
        cpe[order.Id] = order.IsBuy ? quote.Ask : quote.Bid;
    }

    private Order TriggerOrder(Order order, DateTime triggerTime)
    {
        // A canceled order is returned unchanged and is not re-indexed.
        if (order.Status == OrderStatus.Canceled)
        {
            return order;
        }

        var triggeredOrder = order.Trigger(triggerTime);
        // The pending store and the id index are both updated, so later lookups by id find the
        // triggered order.
        ReplacePendingOrder(order, triggeredOrder);
        UpdateOrderIndex(order.Id, triggeredOrder);
        return triggeredOrder;
    }
}
