/*
 * Validates nested order legs, tracks completion waiters for orders, and guards position and
 * account updates with revision and generation checks. ResolveOrderLegs checks that orders and
 * their nested legs form a consistent tree, then returns only the orders that are not a leg of
 * another order. Callers read CurrentSequenceNumber and later pass it to RecordPosition or
 * EnsureAccountStarted, which throw if positionRevision has moved on in between. In the same way,
 * ReadActiveAccountId returns a stream generation that EnsureAccountRunning later checks.
 * RegisterOrderWaiter and CompleteOrderWaiter share orderWaiters, so a waiter completes either
 * when it registers or when a finished snapshot arrives.
 */
using System.Collections.Concurrent;
using System.Net;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
                                   ILiveBrokerAccountValuesSource,
                                   ILiveBrokerEquityHistorySource,
                                   IDisposable,
                                                                      ILiveBrokerMinuteBarStream,
                                                                      ILiveBrokerMarketDataContinuitySource,
                                                                      ILiveBrokerLatestQuoteSource,
                                                                      ILiveBrokerCapabilityGate,
                                                                      ILiveBrokerPositionProtectionCapabilities,
                                                                      ILiveBrokerNativeProtectionExecutionSource,
                                                                      ILiveBrokerProtectionOrderSource,
                                                                      ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
                                                                      ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
                                                                      ILiveBrokerOwnedExitOrderProbe,
                                                                      ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Recurses through legs at any depth and adds the hashed id of each order, using the same
    /// HashOrderId key that CompleteOrderWaiter uses.
    /// </summary>
    private void CollectOrderIds(OrderSnapshot order, ISet<long> orderIds)
    {
        orderIds.Add(HashOrderId(order.AlpacaOrderId));
        if (order.Legs == null) { return; }
        foreach (var leg in order.Legs)
        {
            CollectOrderIds(leg, orderIds);
        }
    }

    private static IReadOnlyList<OrderSnapshot> ResolveOrderLegs(IReadOnlyList<OrderSnapshot> orders)
    {
        var topLevelById = new Dictionary<string, OrderSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in orders)
        {
            // Top-level ids are compared case-insensitively, so "A1" and "a1" count as a duplicate
            // and throw.
            if (!topLevelById.TryAdd(o.AlpacaOrderId, o))
                throw new AlpacaApiException(Resources.Messages.cZ() + o.AlpacaOrderId + Resources.Messages.I(), null, null);
        }

        var byAlpacaOrderId = new Dictionary<string, OrderSnapshot>(StringComparer.OrdinalIgnoreCase);
        var parentOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in orders)
        {
            // resolved holds only the ids on the current root-to-leg path, seeded with the root,
            // so a leg that repeats one of its ancestors throws.
            var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { o.AlpacaOrderId };
            ValidateOrderLegs(o.Legs, o.AlpacaOrderId, resolved, byAlpacaOrderId, parentOf);
        }

        // A leg whose id is also listed at top level must match that entry; ParentAlpacaOrderId is
        // copied from the leg first, so that field is left out of the comparison.
        foreach (var (id, leg) in byAlpacaOrderId)
        {
            if (!topLevelById.TryGetValue(id, out var topLevel)) continue;
            var copy = topLevel with { ParentAlpacaOrderId = leg.ParentAlpacaOrderId };
            if (!AreOrdersEquivalent(leg, copy))
                throw new AlpacaApiException(Resources.Messages.cz() + id + Resources.Messages.I(), null, null);
        }
        // For example, orders A (with leg B) and B resolve to just [A].
        return orders.Where(o => !byAlpacaOrderId.ContainsKey(o.AlpacaOrderId)).ToArray();
    }

    private static void ValidateOrderLegs(IReadOnlyList<OrderSnapshot>? orders,
                                          string parentId,
                                          ISet<string> resolved,
                                          IDictionary<string, OrderSnapshot> byAlpacaOrderId,
                                          IDictionary<string, string> parentOf)
    {
        if (orders == null) { return; }
        foreach (var o in orders)
        {
            // Fails when the id is already on the ancestor path, which catches cycles.
            if (!resolved.Add(o.AlpacaOrderId))
                throw new AlpacaApiException(
                    Resources.Messages.DA() + o.AlpacaOrderId + Resources.Messages.I(), null, null);
            // Fails when the id was already recorded as a leg under any parent, including one in
            // another top-level order's tree; the message names both parents.
            if (!parentOf.TryAdd(o.AlpacaOrderId, parentId))
                throw new AlpacaApiException(
                    $"{Resources.Messages.Da()}{o.AlpacaOrderId}{Resources.Messages.DB()}{Resources.Messages.Db()}{parentOf[o.AlpacaOrderId]}{Resources.Messages.DC()}{parentId}{Resources.Messages.I()}", null, null);
            byAlpacaOrderId.Add(o.AlpacaOrderId, o);
            ValidateOrderLegs(o.Legs, o.AlpacaOrderId, resolved, byAlpacaOrderId, parentOf);
            // Popped after the recursion returns, so resolved describes only the current path.
            resolved.Remove(o.AlpacaOrderId);
        }
    }

    /// <summary>
    /// The revision returned here is the value callers pass back to RecordPosition or
    /// EnsureAccountStarted.
    /// </summary>
    private long CurrentSequenceNumber()
    {
        lock (syncRoot)
        {
            return positionRevision;
        }
    }

    private void RecordPosition(Position position, long expectedRevision)
    {
        long symbolId = ResolveSymbolId(position.Symbol);
        decimal signedQuantity = position.IsShort ? -position.Quantity : position.Quantity;
        lock (syncRoot)
        {
            // Optimistic check: a caller that read revision 5 throws here if another record has
            // already moved it to 6.
            if (positionRevision != expectedRevision)
                throw new AlpacaApiException(Resources.Messages.Dc(), null, null);
            // Short positions are stored with a negative quantity, so a short of 10 is stored as
            // -10.
            orderProtections[symbolId] = new PositionSnapshot(signedQuantity, position.AverageEntryPrice);
            // checked makes an overflow throw instead of wrapping back to an old revision.
            positionRevision = checked(positionRevision + 1);
        }
    }

    private void EnsureAccountStarted(long expectedRevision, string operation)
    {
        lock (syncRoot)
        {
            if (positionRevision != expectedRevision)
                throw new AlpacaApiException(Resources.Messages.DD() + operation + Resources.Messages.Dd(), null, null);
        }
    }

    private OrderCompletionWaiter RegisterOrderWaiter(long orderId)
    {
        // Continuations run asynchronously, so awaiting code does not run inline while the lock
        // below is held.
        var completion = new TaskCompletionSource<OrderSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one waiter can exist per order id; a second registration throws.
        if (!orderWaiters.TryAdd(orderId, completion))
            throw new InvalidOperationException($"{Resources.Messages.DE()}{orderId}{Resources.Messages.By()}");

        // The waiter is added before this check, so an order that already finished completes at
        // once, and a later completion cannot be missed; TrySetResult ignores a second result.
        lock (syncRoot)
        {
            if (trackedOrders.TryGetValue(orderId, out var tracked) && IsOrderFinished(tracked.Snapshot))
                completion.TrySetResult(tracked.Snapshot);
        }
        return new OrderCompletionWaiter(this, orderId, completion);
    }

    private void CompleteOrderWaiter(OrderSnapshot order)
    {
        if (!IsOrderFinished(order)) { return; }
        // Waiters are keyed by the hashed id, not by the Alpaca id string.
        long orderId = HashOrderId(order.AlpacaOrderId);
        if (orderWaiters.TryGetValue(orderId, out var completion))
            completion.TrySetResult(order);
    }

    private static bool IsOrderFinished(OrderSnapshot order)
    {
        // Partially filled, accepted and other non-terminal statuses are not treated as finished.
        return order.OrderStatus is ProtoOAOrderStatus.OrderStatusFilled
            or ProtoOAOrderStatus.OrderStatusRejected
            or ProtoOAOrderStatus.OrderStatusExpired
            or ProtoOAOrderStatus.OrderStatusCancelled;
    }

    private static bool IsSameOrderState(OrderSnapshot left, OrderSnapshot right)
    {
        // Only status and filled quantity are compared; differences in other fields count as the
        // same state.
        return left.OrderStatus == right.OrderStatus && left.FilledQuantity == right.FilledQuantity;
    }

    private long ReadActiveAccountId()
    {
        ObjectDisposedException.ThrowIf(isDisposed, this);
        // The caller must be reconnecting, not yet authenticated, have a session, and have no
        // buffered execution events or pending actions.
        lock (stateLock)
        {
            if (!isReconnecting)
                throw new InvalidOperationException(Resources.Messages.De());
            if (isAuthenticated)
                throw new InvalidOperationException(Resources.Messages.DF());
            lock (syncRoot)
            {
                if (!hasSession || bufferedExecutionEvents.Count > 0 || hasPendingActions)
                    throw new InvalidOperationException(Resources.Messages.Df());
            }
            return streamGeneration;
        }
    }

    private void EnsureAccountRunning(long generation, string operation)
    {
        lock (stateLock)
        {
            // Passes only if the state is unchanged since ReadActiveAccountId returned this
            // generation; otherwise it logs the failure and throws.
            if (isReconnecting && !isAuthenticated && streamGeneration == generation)
                return;
        }
        string message = Resources.Messages.aa() + operation + Resources.Messages.DG();
        LogFailure(Resources.Messages.Dg(), message, null);
        throw new AlpacaApiException(message, (HttpStatusCode?)null, true);
    }
}
