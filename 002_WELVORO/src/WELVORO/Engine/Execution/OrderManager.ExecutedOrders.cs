/*
 * Applies order fills, keeps a netted position in step with a target quantity, and expires due
 * orders for one symbol. HandleExecutedOrder checks a fill against the stored order and builds the
 * filled copy without changing any state. HandleExecutionProgress then commits that copy: it
 * releases the reservation, stores the updated order and drops fully filled orders.
 * TrySyncNettingPosition either reprices the backing trade, resizes it, or closes it and opens a
 * new one, settling margin and cash along the way. ExpireOrdersThrough expires every due order
 * through the same update and publish path.
 */
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using WELVORO.Engine.Portfolio;
using System;
using System.Collections.Generic;
using System.IO;
namespace WELVORO.Engine.Execution
{
/// <summary>
/// Manages order resting, ordering, matching, partial fill, and conditional-trigger lifecycles.
/// </summary>
public sealed partial class OrderManager : IOrderExecutionContext
{
/// <summary>
/// Finds the order in cpd by id and checks that the symbol and direction match and that quantity
/// does not exceed the remaining quantity. For example, with 10 remaining, a quantity of 12 throws.
/// A null id returns null without side effects. Nothing is stored here; the returned pair of
/// original and filled copy is meant for HandleExecutionProgress.
/// </summary>
private (Order Original, Order Updated)? HandleExecutedOrder(
    long? existingId,
    Symbol symbol,
    OrderDirection direction,
    decimal quantity,
    decimal executionPrice,
    DateTime transitionTime)
{
    Order originalOrder;
    if (existingId != null)
    {
        if (!cpd.TryGetValue(existingId.Value, out originalOrder!))
            throw new InvalidDataException($"Processing an order which does not exist. ID: {existingId.Value}");
        
        if (originalOrder.Symbol != symbol || originalOrder.Direction != direction)
            throw new InvalidDataException($"Order integrity error for order {existingId.Value}.");
        
        if (quantity > originalOrder.RemainingQuantity)
            throw new InvalidDataException($"Execution quantity={quantity:G} exceeds remaining order quantity for order {existingId.Value}: remaining={originalOrder.RemainingQuantity:G}.");
    }
    else
    {
        return null;
    }

    var executionTimestamp = ResolveOrderTransitionTime(originalOrder, transitionTime);
    return (originalOrder, originalOrder.PartialFill(executionPrice, quantity, executionTimestamp));
}

/// <summary>
/// Commits a pair from HandleExecutedOrder, and returns null when given null. The reservation is
/// released based on the original order before the stored order is replaced by the updated one.
/// </summary>
private OrderEvent? HandleExecutionProgress((Order Original, Order Updated)? progress)
{
    if (progress == null) return null;
    var (originalOrder, updatedOrder) = progress.Value;

    ReleaseReservation(originalOrder, false);
    UpdateOrder(originalOrder.Id, updatedOrder);

    // A partial fill leaves the remainder resting and notifies about it, while a full fill removes
    // the order. Any other status skips both branches.
    if (updatedOrder.Status == OrderStatus.PartiallyFilled)
    {
        NotifyPartiallyFilledPendingOrderRemainder(updatedOrder);
    }
    else if (updatedOrder.Status == OrderStatus.Filled)
    {
        RemoveProcessed(originalOrder.Id);
    }

    InvalidateSymbolState(originalOrder.Symbol);
    // The event carries the status the order had before this fill, so listeners can see the
    // transition.
    return new OrderEvent(updatedOrder, originalOrder.Status);
}

/// <summary>
/// Brings the netted position of <paramref name="symbol"/> to <paramref name="targetQuantity"/>
/// at <paramref name="price"/>, closing, opening or repricing the backing trade and settling
/// locked margin and cash. Returns false for hedging accounts and for a non-positive price.
/// </summary>
private bool TrySyncNettingPosition(Symbol symbol, decimal targetQuantity, decimal price, DateTime time)
{
    // Hedging accounts are rejected before any position or margin state is read.
    if (GetAccountingMode(symbol) == PositionAccountingMode.Hedging) return false;

    var timestamp = time == default ? DateTime.UtcNow : time;
    var position = coz.GetPosition(symbol);
    var currentQuantity = position.Quantity;

    // When the quantity does not change, only the entry price can differ, so this branch reprices
    // the existing trade in place.
    if (currentQuantity == targetQuantity)
    {
        if (targetQuantity == decimal.Zero) return true;
        if (price <= decimal.Zero) return false;
        if (position.AveragePrice == price) return true;

        // The stored trade must mirror the position. For example, a target of -3 needs an open
        // Short trade of quantity 3.
        if (!cpl.TryGetValue(symbol, out var openTrade)
            || !openTrade.IsOpen
            || openTrade.Quantity != Math.Abs(targetQuantity)
            || openTrade.Direction != (targetQuantity > decimal.Zero ? TradeDirection.Long : TradeDirection.Short))
            throw new InvalidDataException($"Cannot reprice the netting position for {symbol}: the open trade does not match the position.");

        var contractSize = GetContractSize(symbol);
        // The margin is recomputed as a fresh open from zero at the new price. The cash impact is
        // the difference between the previously locked margin and this new margin.
        var repriceTransition = NativeEngine.CalculateNettingPositionTransition(decimal.Zero, decimal.Zero, targetQuantity, price, GetLeverage(symbol), decimal.Zero, contractSize);
        var previousLockedMargin = cqm.GetValueOrDefault(symbol);
        var nextLockedMargin = ConvertProfitToAccount(symbol, repriceTransition.RequiredMargin, timestamp);
        ApplyCashImpact(symbol, NativeEngine.CalculateConvertedCashImpact(previousLockedMargin, nextLockedMargin, decimal.Zero, decimal.Zero));
        cqm[symbol] = nextLockedMargin;
        csj++;
        coz.SetPosition(symbol, targetQuantity, price);

        var repricedTrade = openTrade with { EntryPrice = price, Tag = "netting_sync" };
        ReplaceTrade(openTrade, repricedTrade);
        cpl[symbol] = repricedTrade;
        InvalidateSymbolState(symbol);
        PublishTradeEvent(new TradeEvent(repricedTrade, true, null));
        return true;
    }

    // A non-positive price is allowed only when flattening to zero, since opening a leg needs a
    // valid price.
    if (targetQuantity != decimal.Zero && price <= decimal.Zero) return false;

    // Moving within the same side, such as 2 to 5, is a resize. Crossing sides, such as 2 to -3,
    // falls through to close-then-open.
    if (currentQuantity != decimal.Zero
        && targetQuantity != decimal.Zero
        && Math.Sign(currentQuantity) == Math.Sign(targetQuantity))
        return TryResizeNettingPosition(symbol, position, targetQuantity, price, timestamp);

    Trade? closingTrade = null;
    Trade? closedTrade = null;
    Trade? openedTrade = null;
    NativePositionTransition? closeTransition = null;
    NativePositionTransition? openTransition = null;
    NettingSettlement? closeSettlement = null;
    NettingSettlement? openSettlement = null;
    var lockedMargin = cqm.GetValueOrDefault(symbol);

    // The close leg exits at the position's own average price, so it settles margin only.
    if (currentQuantity != decimal.Zero)
    {
        var averagePrice = position.AveragePrice;
        if (!cpl.TryGetValue(symbol, out closingTrade))
            throw new InvalidDataException($"Netting position state is inconsistent for {symbol}: no open trade backs the position.");

        EnsureTradeMatchesPosition(closingTrade, position, symbol);
        closeTransition = NativeEngine.CalculateNettingPositionTransition(currentQuantity, position.AveragePrice, -currentQuantity, averagePrice, GetLeverage(symbol), decimal.Zero, GetContractSize(symbol));
        closedTrade = CloseTrade(closingTrade, timestamp);
        closeSettlement = ComputeSettlement(symbol, closeTransition, Math.Abs(currentQuantity), averagePrice, timestamp, null, null);
    }
    else if (lockedMargin != decimal.Zero)
    {
        throw new InvalidDataException($"Netting position state is inconsistent for {symbol}: margin is locked without a position.");
    }

    if (targetQuantity != decimal.Zero)
    {
        var direction = targetQuantity > decimal.Zero ? TradeDirection.Long : TradeDirection.Short;
        var quantity = Math.Abs(targetQuantity);
        var contractSize = GetContractSize(symbol);
        openTransition = NativeEngine.CalculateNettingPositionTransition(decimal.Zero, decimal.Zero, targetQuantity, price, GetLeverage(symbol), decimal.Zero, contractSize);
        openedTrade = new Trade(symbol, direction, timestamp, price, quantity, contractSize) { Tag = "netting_sync" };
        // The open leg starts from the margin left after the close leg, or from the current locked
        // margin when there was nothing to close.
        openSettlement = ComputeSettlement(symbol, openTransition, decimal.Zero, price, timestamp, null, closeSettlement?.NextLockedMargin ?? lockedMargin);
    }

    var cashImpact = (closeSettlement?.CashImpact ?? decimal.Zero) + (openSettlement?.CashImpact ?? decimal.Zero);
    // The final locked margin comes from the open leg when one exists, otherwise from the close
    // leg, otherwise the current value stays.
    var settlement = new NettingSettlement(
        cashImpact,
        openSettlement?.NextLockedMargin ?? closeSettlement?.NextLockedMargin ?? lockedMargin,
        decimal.Zero);
    // The open leg's transition wins when present; otherwise the position ends flat from the close
    // leg.
    var transition = openTransition ?? closeTransition
        ?? throw new InvalidDataException($"No position transition was computed for {symbol}.");

    // The position and cash are updated before the trade registry, and events are published only
    // after symbol state is invalidated, closed trade first.
    coz.SetPosition(symbol, transition.NewSignedQuantity, transition.NewAveragePrice);
    ApplySettlement(symbol, settlement);

    if (closedTrade != null)
    {
        ReplaceTrade(closingTrade!, closedTrade);
        cpl.Remove(symbol);
    }

    if (openedTrade != null)
    {
        RegisterTrade(openedTrade);
        cpl[symbol] = openedTrade;
    }

    InvalidateSymbolState(symbol);

    if (closedTrade != null)
        PublishTradeEvent(new TradeEvent(closedTrade, false, null));

    if (openedTrade != null)
        PublishTradeEvent(new TradeEvent(openedTrade, true, null));

    return true;
}

/// <summary>Returns the price a position of <paramref name="signedQuantity"/> would close at
/// (bid for long, ask for short) from the latest quote, when one is known and positive.</summary>
private bool TryGetClosePrice(Symbol symbol, decimal signedQuantity, out decimal price)
{
    if (crc.TryGetValue(symbol, out var quote))
    {
        // Uses the bid for a long position and the ask for a short one. A signed quantity of zero
        // also takes the ask.
        var closePrice = signedQuantity > decimal.Zero ? quote.Bid : quote.Ask;
        if (closePrice > decimal.Zero)
        {
            price = closePrice;
            return true;
        }
    }

    price = default;
    return false;
}

/// <summary>
/// Expires active orders whose <see cref="Order.ExpirationTime"/> is at or before
/// <paramref name="observedTime"/>, through the normal event-emission path.
/// Stop-limit orders that have already been triggered are left alone.
/// </summary>
/// <returns>The number of orders expired (0 when none were due).</returns>
public int ExpireOrdersThrough(Symbol symbol, DateTime observedTime)
{
    ArgumentNullException.ThrowIfNull(symbol);
    // Expiry is compared directly with UTC expiration times, so other kinds are rejected.
    if (observedTime.Kind != DateTimeKind.Utc) throw new ArgumentException("Expiry observation time must be UTC.", nameof(observedTime));
    if (cpc.Count == 0) return 0;
    if (!cpc.TryGetValue(symbol, out var symbolOrders)) return 0;
    // Due orders are collected first, so iterating symbolOrders finishes before any order is
    // changed.
    List<Order>? stale = null;
    foreach (var order in symbolOrders)
    {
        DateTime? expirationTime = order.ExpirationTime;
        // An expiration equal to observedTime counts as due.
        if (expirationTime is null || expirationTime > observedTime) continue;
        // A triggered stop-limit is skipped, even when its expiration has passed.
        if (order.Type == OrderType.StopLimit && order.TriggeredTime.HasValue) continue;
        (stale ??= new List<Order>()).Add(order);
    }
    if (stale is null) return 0;
    foreach (var order in stale)
    {
        ReleaseReservation(order, false);
        cqs.Remove(order.Id);
        // The order is stamped with its own expiration time, not with observedTime. For example,
        // an expiry of 10:00 observed at 10:05 records 10:00.
        var expired = order.Expire(order.ExpirationTime!.Value);
        UpdateOrder(order.Id, expired);
        LogOrderEvent(order.Id, "order_lifecycle_correction");
        // The order is removed from processed tracking only when csc is set.
        if (csc) RemoveProcessed(order.Id);
        // The event pairs the expired order with its status before expiry.
        PublishOrderEvent(new OrderEvent(expired, order.Status));
    }
    return stale.Count;
}
}
}
