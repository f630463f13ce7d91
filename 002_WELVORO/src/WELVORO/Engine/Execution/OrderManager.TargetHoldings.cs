/*
 * Turns a requested signed position size for a symbol into market orders, using the symbol's
 * registered quantity rules to convert between lots and order units and to clamp and round sizes.
 * When the symbol is not in hedging mode, one order moves the position by the normalized
 * difference, except that flattening a protection-only trade sends an exact exit. In hedging mode,
 * separate hedge positions are kept or closed so that the kept ones plus at most one new entry
 * reach the target. Exit orders are built in ascending position id, ahead of the entry.
 */
using System; using System.Collections.Generic; using System.Linq; using WELVORO.Core.Models;
namespace WELVORO.Engine.Execution;

public sealed partial class OrderManager : IOrderExecutionContext
{
    private SymbolQuantityRules GetConstraintsOrThrow(Symbol symbol)
    {
        ValidateSymbol(symbol);
        if (!_quantityRules.TryGetValue(symbol, out var constraints)) throw new InvalidOperationException($"No order quantity constraints are registered for {symbol}.");
        return constraints;
    }

    public decimal ConvertLotsToOrderQuantity(Symbol symbol, decimal lots)
    {
        // In Units mode a lot count is scaled by UnitsPerLot; any other unit treats the order
        // quantity as already being lots.
        var constraints = GetConstraintsOrThrow(symbol); return constraints.QuantityUnit == OrderQuantityUnit.Units ? lots * constraints.UnitsPerLot : lots;
    }

    public decimal ConvertOrderQuantityToLots(Symbol symbol, decimal quantity)
    {
        var constraints = GetConstraintsOrThrow(symbol); return constraints.QuantityUnit == OrderQuantityUnit.Units ? quantity / constraints.UnitsPerLot : quantity;
    }

    public decimal NormalizeTargetOrderQuantity(Symbol symbol, decimal requestedQuantity)
    {
        if (requestedQuantity < 0m) throw new ArgumentOutOfRangeException(nameof(requestedQuantity));
        if (requestedQuantity == 0m) return 0m;
        var constraints = GetConstraintsOrThrow(symbol); var quantity = Math.Min(requestedQuantity, constraints.Maximum);
        // Step rounding is anchored at Minimum and always rounds down: with Minimum 1, Step 0.5
        // and a request of 2.7, the result is 1 + truncate(1.7 / 0.5) × 0.5 = 2.5.
        if (quantity < constraints.Minimum) return 0m; if (!constraints.EnforceStep) return quantity; return constraints.Minimum + decimal.Truncate((quantity - constraints.Minimum) / constraints.Step) * constraints.Step;
    }

    public IReadOnlyList<Order> SubmitTargetHoldings(Symbol symbol, decimal requestedSignedQuantity, DateTime submittedTime)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var currentSigned = _positionManager.GetPosition(symbol).Quantity;
        if (GetAccountingMode(symbol) != PositionAccountingMode.Hedging)
        {
            var delta = requestedSignedQuantity - currentSigned; if (delta == 0m) return Array.Empty<Order>();
            var direction = delta > 0m ? OrderDirection.Buy : OrderDirection.Sell;
            // A zero target on a protection-only trade skips normalization, so the exact open size
            // is closed even if it breaks the step rules, but only when a closing trade id can be
            // matched.
            if (requestedSignedQuantity == 0m && _protectionOnlyTradeIds.Count != 0 && _openTradesBySymbol.TryGetValue(symbol, out var trade) && _protectionOnlyTradeIds.Contains(trade.Id))
            {
                var closeOrder = Order.Market(symbol, Math.Abs(delta), direction, submittedTime, OrderIntent.Exit);
                if (FindClosingTradeId(closeOrder).HasValue) return [SubmitOrder(closeOrder)];
            }
            // Falls through to here if no closing trade was found; a change below Minimum becomes
            // zero, and then no order is sent.
            var qty = NormalizeTargetOrderQuantity(symbol, Math.Abs(delta)); if (qty == 0m) return Array.Empty<Order>();
            return [SubmitOrder(Order.Market(symbol, qty, direction, submittedTime, OrderIntent.Entry))];
        }
        var hedges = _positionManager.GetHedgePositions(symbol).OrderBy(h => h.Id).ToArray();
        decimal target;
        // Going flat is exact; any other target is the current position plus the normalized
        // change.
        if (requestedSignedQuantity == 0m) target = 0m;
        else
        {
            var change = requestedSignedQuantity - currentSigned; if (change == 0m) return Array.Empty<Order>();
            var step = NormalizeTargetOrderQuantity(symbol, Math.Abs(change)); if (step == 0m) return Array.Empty<Order>();
            target = currentSigned + (change > 0m ? step : -step);
        }
        var targetDirection = target >= 0m ? TradeDirection.Long : TradeDirection.Short;
        decimal remaining = Math.Abs(target);
        var keep = new List<HedgePosition>(hedges.Length);
        var close = new List<HedgePosition>(hedges.Length);
        if (remaining == 0m) close.AddRange(hedges);
        else
        {
            var targetIsLong = targetDirection == TradeDirection.Long;
            // Hedges opposite to the target direction are always closed.
            foreach (var h in hedges.Where(p => p.IsLong != targetIsLong)) close.Add(h);
            // Greedy fill, largest first: with a target of 5 and longs of 3 (id 1) and 3 (id 2),
            // id 1 is kept, leaving 2, and id 2 is closed because 3 exceeds 2.
            foreach (var h in hedges.Where(p => p.IsLong == targetIsLong).OrderByDescending(p => p.Quantity).ThenBy(p => p.Id)) { if (h.Quantity <= remaining) { keep.Add(h); remaining -= h.Quantity; } else close.Add(h); }
            // While the leftover is not a valid order size, the smallest kept hedge (higher id on
            // ties) is closed and its size is added back to the leftover.
            while (remaining > 0m && NormalizeTargetOrderQuantity(symbol, remaining) != remaining && keep.Count > 0) { var c = keep.OrderBy(p => p.Quantity).ThenByDescending(p => p.Id).First(); keep.Remove(c); close.Add(c); remaining += c.Quantity; }
            // If no mix of kept hedges leaves a valid size, nothing at all is submitted.
            if (remaining > 0m && NormalizeTargetOrderQuantity(symbol, remaining) != remaining) return Array.Empty<Order>();
        }
        var orders = new List<Order>(close.Count + (remaining > 0m ? 1 : 0));
        foreach (var h in close.OrderBy(p => p.Id)) { orders.Add(Order.Market(symbol, h.Quantity, h.IsLong ? OrderDirection.Sell : OrderDirection.Buy, submittedTime, OrderIntent.Exit, h.Id)); }
        if (remaining > 0m) { orders.Add(Order.Market(symbol, remaining, targetDirection == TradeDirection.Long ? OrderDirection.Buy : OrderDirection.Sell, submittedTime, OrderIntent.Entry)); }
        return SubmitOrders(orders);
    }
}
