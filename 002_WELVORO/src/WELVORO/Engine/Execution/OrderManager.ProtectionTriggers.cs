/*
 * Decides when pending limit, stop and stop-limit orders may fill against a quote tied to the
 * order's submission time, and closes positions whose stop-loss or take-profit level is reached on
 * a tick. ProcessProtectionOrdersAtTick is the entry point: it stores the tick time, resolves two
 * execution values, and routes to per-ticket handling for Bridge accounting or per-symbol handling
 * otherwise. The Bridge path closes matching hedge tickets, then also runs the per-symbol path.
 * Both paths use EvaluateProtectionTrigger. Shared state lives in cqv (protection by symbol), cqw
 * (protection by ticket) and cpe (last price per order id).
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Portfolio;
namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    /// <summary>
    /// Yields a fill price only when a synchronized quote exists. Limit orders need the quote at or
    /// better than the limit. Stop orders need the stop touched. Stop-limit orders need both, or
    /// only the limit once their status is Triggered.
    /// </summary>
    private bool TryGetSynchronizedFillPrice(Order order, out decimal fillPrice)
    {
        fillPrice = default;
        if (order.Type == OrderType.Limit)
        {
            if (!order.LimitPrice.HasValue)
                return false;
            if (!TryGetSynchronizedQuotePrice(order, out decimal quotePrice))
                return false;
            // Example: a buy limit at 100 is reached by an ask of 99.5 but not by 100.2; a sell
            // limit at 100 needs a bid of 100 or more.
            bool limitReached = order.IsBuy
                ? quotePrice <= order.LimitPrice.Value
                : quotePrice >= order.LimitPrice.Value;
            if (!limitReached)
                return false;
            // The price from a(...) is clamped so the fill is never worse than the limit.
            fillPrice = ClampToLimit(a(quotePrice, order.Direction, order.Symbol), order.LimitPrice.Value, order.IsBuy);
            return true;
        }
        if (order.Type is not (OrderType.Stop or OrderType.StopLimit))
            return false;
        if (!order.StopPrice.HasValue)
            return false;
        if (!TryGetSynchronizedQuotePrice(order, out decimal price))
            return false;
        // An already Triggered stop-limit skips the stop test and only has to meet its limit.
        if (order.Type == OrderType.StopLimit && order.Status == OrderStatus.Triggered)
        {
            bool limitReached = order.IsBuy
                ? price <= order.LimitPrice.Value
                : price >= order.LimitPrice.Value;
            if (!limitReached)
                return false;
            fillPrice = ClampToLimit(a(price, order.Direction, order.Symbol), order.LimitPrice.Value, order.IsBuy);
            return true;
        }
        // An untriggered stop or stop-limit stays pending and gets no fill price.
        if (!IsStopTriggered(order, price))
            return false;
        if (order.Type == OrderType.StopLimit)
        {
            if (!order.LimitPrice.HasValue)
                return false;
            bool limitReached = order.IsBuy
                ? price <= order.LimitPrice.Value
                : price >= order.LimitPrice.Value;
            if (!limitReached)
                return false;
        }
        decimal executablePrice = a(price, order.Direction, order.Symbol);
        // Plain stops fill at the executable price unclamped; stop-limits are clamped to their
        // limit.
        fillPrice = order.Type != OrderType.StopLimit
            ? executablePrice
            : ClampToLimit(executablePrice, order.LimitPrice.Value, order.IsBuy);
        return true;
    }
    /// <summary>
    /// Example: buy at 101 with limit 100 gives 100; sell at 99 with limit 100 gives 100; prices
    /// already inside the limit pass unchanged.
    /// </summary>
    private static decimal ClampToLimit(decimal price, decimal limit, bool isBuy) => isBuy ? Math.Min(price, limit) : Math.Max(price, limit);
    private bool TryGetSynchronizedQuotePrice(Order order, out decimal price)
    {
        price = 0m;
        // Both the quote in crc and the tuple in cri must carry the order's symbol and exactly its
        // SubmittedTime; any mismatch means no fill on this call.
        if (!crc.TryGetValue(order.Symbol, out var quote) || quote.Timestamp != order.SubmittedTime)
            return false;
        if (!(cri is { } context) || !context.Item1.Equals(order.Symbol) || context.Item2 != order.SubmittedTime)
            return false;
        // Buys read the ask and sells the bid; a zero or negative side counts as no usable quote.
        price = order.IsBuy ? quote.Ask : quote.Bid;
        return price > 0m;
    }
    private static bool IsStopTriggered(Order order, decimal price)
    {
        if (!order.StopPrice.HasValue)
            return false;
        // Example: a sell stop at 90 triggers at 89 or 90; a buy stop at 110 triggers at 110 or
        // above.
        return order.IsBuy ? price >= order.StopPrice.Value : price <= order.StopPrice.Value;
    }
    private bool IsBridgeStopCrossed(Order order, decimal price)
    {
        if (!(order.StopPrice is decimal stop))
            return false;
        // The first price seen for an order is only recorded, so a crossing needs at least two
        // observations.
        if (!cpe.TryGetValue(order.Id, out decimal previous))
        {
            cpe[order.Id] = price;
            return false;
        }
        bool crossed;
        // Example: buy stop 50, previous 49, price 51 gives true; previous 51, price 52 gives
        // false because the price was already above the stop.
        if (order.IsBuy)
            crossed = previous < stop && price >= stop;
        else
            crossed = previous > stop && price <= stop;
        // The stored price is updated whether or not a crossing happened.
        cpe[order.Id] = price;
        return crossed;
    }
    public void ProcessProtectionOrdersAtTick(
        Symbol symbol,
        DateTime tickTime,
        decimal fallbackPrice,
        decimal? bidPrice,
        decimal? askPrice)
    {
        // When csc is set, the tick is ignored entirely and cru is left unchanged.
        if (csc)
            return;
        cru = tickTime;
        (decimal mid, decimal spread) = ResolveExecutionQuote(symbol, fallbackPrice, bidPrice, askPrice);
        if (GetAccountingMode(symbol) != PositionAccountingMode.Bridge)
            ProcessMarketProtectionOrders(symbol, tickTime, mid, spread);
        else
            ProcessBridgeProtectionOrders(symbol, tickTime, mid, spread);
    }
    private void ProcessMarketProtectionOrders(Symbol symbol, DateTime barTime, decimal bid, decimal ask)
    {
        if (!a(symbol, barTime))
            return;
        if (!cqv.TryGetValue(symbol, out PositionProtection? protection))
            return;
        Position position = coz.GetPosition(symbol);
        // A flat position has nothing to protect, so its leftover protection entry is dropped.
        if (position.IsFlat)
        {
            cqv.Remove(symbol);
            I(symbol);
            return;
        }
        // Protection set on this same bar time is skipped unless cos has a value.
        if (protection.SetBarTime == barTime && !cos.HasValue)
            return;
        var hit = EvaluateProtectionTrigger(protection, bid, ask);
        decimal? triggerForCheck = hit.TriggerForCheck;
        string reason = hit.Reason;
        if (!triggerForCheck.HasValue)
            return;
        A(symbol, position, triggerForCheck.Value, barTime, reason, null, true);
    }
    private void ProcessBridgeProtectionOrders(Symbol symbol, DateTime barTime, decimal bid, decimal ask)
    {
        if (!a(symbol, barTime))
            return;
        // Triggers are collected first and applied in a second loop; a price of 0m marks a ticket
        // whose hedge position no longer exists.
        var closes = new List<(long Ticket, decimal Price, string Reason)>();
        foreach (var kv in cqw.ToList())
        {
            (long ticket, PositionProtection p) = kv;
            if (p.Symbol != symbol)
                continue;
            if (p.SetBarTime == barTime && !cos.HasValue)
                continue;
            if (coz.GetHedgePosition(ticket) == null)
            {
                // A missing hedge position is queued for removal only, with no closing order.
                closes.Add((ticket, 0m, StringTable.Ok()));
                continue;
            }
            var hit = EvaluateProtectionTrigger(p, bid, ask);
            if (!hit.TriggerForCheck.HasValue)
                continue;
            closes.Add((ticket, hit.TriggerForCheck.Value, hit.Reason));
        }
        foreach ((long ticket, decimal price, string reason) in closes)
        {
            if (price == 0m)
            {
                cqw.Remove(ticket);
                I(symbol);
                continue;
            }
            HedgePosition? hp = coz.GetHedgePosition(ticket);
            if (hp == null)
                continue;
            // The close trades opposite to the position: longs are closed by selling, shorts by
            // buying.
            OrderDirection direction = hp.IsLong ? OrderDirection.Sell : OrderDirection.Buy;
            decimal fillPrice = A(hp.Symbol, price, direction, true);
            var closeEconomics = a(hp.Symbol, hp.Quantity, fillPrice, direction == OrderDirection.Buy, barTime, 0L, true, StringTable.Ma());
            Order closeOrder = Order.Market(
                hp.Symbol,
                hp.Quantity,
                direction,
                barTime,
                OrderIntent.Close,
                ticket) with { Tag = reason };
            Order filledOrder = a(closeOrder, fillPrice, barTime);
            // These steps register the order, its filled copy and the hedge close, then remove the
            // protection and raise the Filled event last.
            C(closeOrder);
            A(closeOrder.Id, filledOrder);
            A(hp, fillPrice, barTime, filledOrder.Id, closeEconomics, true, null);
            cqw.Remove(ticket);
            I(symbol);
            A(new OrderEvent(filledOrder, OrderStatus.Filled));
        }
        // Symbol-level protection in cqv is then checked as well, after all ticket closes are
        // done.
        ProcessMarketProtectionOrders(symbol, barTime, bid, ask);
    }
    private static (decimal? TriggerForCheck, string Reason) EvaluateProtectionTrigger(PositionProtection protection, decimal bid, decimal ask)
    {
        // Stop loss is tested before take profit, so it wins when both are met. Example: long with
        // stop 95 and target 110 at a value of 94 returns (94, the stop-loss reason).
        if (protection.IsLong)
        {
            if (protection.StopLoss.HasValue && bid <= protection.StopLoss.Value)
                return (new decimal?(bid), StringTable.OL());
            if (protection.TakeProfit.HasValue && bid >= protection.TakeProfit.Value)
                return (new decimal?(bid), StringTable.Ol());
            return (null, StringTable.Ok());
        }
        // Short protection is tested against the second value with the comparisons reversed: at or
        // above the stop, or at or below the target.
        if (protection.StopLoss.HasValue && ask >= protection.StopLoss.Value)
            return (new decimal?(ask), StringTable.OL());
        if (protection.TakeProfit.HasValue && ask <= protection.TakeProfit.Value)
            return (new decimal?(ask), StringTable.Ol());
        return (null, StringTable.Ok());
    }
}
