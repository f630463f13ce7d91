/*
 * Applies streamed Alpaca order updates to per-order tracking state, ignoring duplicate, stale or
 * regressing updates and updating position protections and revision counters when an update is
 * accepted. ApplyExecutionUpdate compares each incoming snapshot with its tracker and checks a
 * fill's reported quantity against the cumulative-fill delta. It then takes or computes a position
 * change and stores the new snapshot. Finished orders go to PruneRecentOrders, which keeps a
 * bounded set of recently finished order keys and moves lastGapCheckUtc forward as old keys are
 * evicted. ResolveOrderSnapshot reconciles a snapshot under syncRoot, passes fills to orderIndex
 * outside crypto mode and recurses into legs.
 */
namespace WELVORO.Alpaca;

using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using Orders;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Returns true when the update was applied and false when it was ignored as already seen or
    /// outdated; change is null on every false return.
    /// </summary>
    private bool ApplyExecutionUpdate(OrderSnapshot order, string eventName, DateTime eventTimestampUtc, string executionIdentity, JsonElement payload,
                  PositionChange? precomputedChange, bool updateProtections,
                  bool tolerateFillMismatch, out PositionChange? change)
    {
        long orderKey = HashOrderId(order.AlpacaOrderId);
        bool isTracked = trackedOrders.TryGetValue(orderKey, out var tracker);
        if (!isTracked)
        {
            // An unknown order submitted at or before the eviction boundary may belong to history
            // already pruned, so the event is treated as a stream gap.
            if (lastGapCheckUtc != default && order.SubmittedAtUtc <= lastGapCheckUtc)
                throw new WebSocketException($"Gap WebSocket Alpaca: evento anterior a frontera {lastGapCheckUtc:O}.");
        }
        else
        {
            var previous = tracker.Snapshot;
            if (!string.IsNullOrWhiteSpace(executionIdentity) && tracker.ExecutionIds.Contains(executionIdentity))
            {
                change = null;
                return false;
            }
            // Cumulative fill never moves backwards, so a smaller filled quantity marks an
            // out-of-order update.
            if (order.FilledQuantity < previous.FilledQuantity)
            {
                change = null;
                return false;
            }
            // Once the stored snapshot is finished, only an update that IsSameOrderState reports
            // as the same state goes through.
            if (IsOrderFinished(previous) && !IsSameOrderState(previous, order))
            {
                change = null;
                return false;
            }
            // An older timestamp is kept only if it carries more fill: previous 10 filled at
            // 12:00:05 and incoming 15 at 12:00:03 is applied, while incoming 10 at 12:00:03 is
            // dropped.
            if (order.UpdatedAtUtc < previous.UpdatedAtUtc)
            {
                if (order.FilledQuantity <= previous.FilledQuantity)
                {
                    change = null;
                    return false;
                }
            }
            else if (order.UpdatedAtUtc == previous.UpdatedAtUtc
                     && order.FilledQuantity == previous.FilledQuantity
                     && order.OrderStatus == previous.OrderStatus
                     && string.Equals(eventName, tracker.LastEventName, StringComparison.Ordinal)
                     && string.IsNullOrWhiteSpace(executionIdentity))
            {
                // With no execution id, an exact repeat of timestamp, fill, status and event name
                // counts as a replay.
                change = null;
                return false;
            }
        }

        bool isFill = eventName == Resources.Messages.J() || eventName == Resources.Messages.j();
        if (isFill)
        {
            decimal fillQuantity = GetPositiveDecimal(payload, Resources.Messages.N(), Resources.Messages.cO());
            // An untracked order has a zero baseline, so on a first fill event the whole
            // cumulative fill must equal that event's quantity.
            decimal appliedQuantity = isTracked ? tracker.StreamAppliedCumulativeFilledQuantity : decimal.Zero;
            // Example: order filled 30 and applied 20 gives delta 10, which must equal the payload
            // quantity. A mismatch throws unless tolerated, and a tolerated zero delta is ignored.
            var delta = order.FilledQuantity - appliedQuantity;
            if (delta != fillQuantity)
            {
                if (!tolerateFillMismatch)
                    throw new WebSocketException($"Cliente de Alpaca: fill sin ejecución {order.AlpacaOrderId} {eventName}{Resources.Messages.cm()}{Resources.Messages.cx()}{delta.ToString(Resources.Messages.T(), CultureInfo.InvariantCulture)}{Resources.Messages.cY()}{fillQuantity.ToString(Resources.Messages.T(), CultureInfo.InvariantCulture)}{Resources.Messages.cy()}");
                if (delta == decimal.Zero)
                {
                    change = null;
                    return false;
                }
            }
        }

        // A precomputed change is used as given, and a change is computed only for fill events.
        change = precomputedChange;
        if (!change.HasValue && isFill)
            change = ComputePositionUpdate(payload, order, eventTimestampUtc);

        if (!isTracked)
        {
            // The baseline starts at zero for a non-fill first event, so a later fill must account
            // for everything filled so far.
            tracker = new TrackedOrder(order, isFill ? order.FilledQuantity : decimal.Zero);
            trackedOrders[orderKey] = tracker;
        }
        else
        {
            tracker.Snapshot = order;
            tracker.LastEventName = eventName;
            tracker.LastEventTimestampUtc = eventTimestampUtc;
            tracker.LastStreamGeneration = Volatile.Read(ref streamGeneration);
            if (!string.IsNullOrWhiteSpace(executionIdentity))
            {
                tracker.ExecutionIdOrder.Enqueue(executionIdentity);
                tracker.ExecutionIds.Add(executionIdentity);
                // Keeps at most the 128 newest execution ids per order, dropping the oldest from
                // the lookup set.
                if (tracker.ExecutionIdOrder.Count > 128)
                    tracker.ExecutionIds.Remove(tracker.ExecutionIdOrder.Dequeue());
            }
            tracker.StreamAppliedCumulativeFilledQuantity = order.FilledQuantity;
            trackedOrders[orderKey] = tracker;
        }
        if (change.HasValue && updateProtections)
        {
            // A zero net quantity clears the symbol's protection state instead of storing an empty
            // one.
            if (change.Value.NetQuantity == decimal.Zero)
                orderProtections.Remove(change.Value.SymbolId);
            else
                orderProtections[change.Value.SymbolId] = change.Value.State;
        }

        // Position revision rises for new orders or position changes, order revision for every
        // accepted update, and checked throws on overflow.
        if (!isTracked || change.HasValue)
            positionRevision = checked(positionRevision + 1L);
        orderRevision = checked(orderRevision + 1L);
        if (IsOrderFinished(order))
            PruneRecentOrders(orderKey, order.SubmittedAtUtc);
        return true;
    }

    private void PruneRecentOrders(long orderKey, DateTime submittedAtUtc)
    {
        alpacaOrderIds.TryRemove(orderKey, out _);
        lastEventUtc[orderKey] = submittedAtUtc;
        // HashSet.Add returns false for a key already present, so each key is queued once.
        if (processedDealIds.Add(orderKey))
            processedDealOrder.Enqueue(orderKey);
        // Holds at most 2048 keys, and each eviction raises lastGapCheckUtc to the evicted order's
        // submission time if that is later.
        while (processedDealOrder.Count > 2048)
        {
            var evictedKey = processedDealOrder.Dequeue();
            processedDealIds.Remove(evictedKey);
            if (lastEventUtc.Remove(evictedKey, out var evictedAtUtc) && evictedAtUtc > lastGapCheckUtc)
                lastGapCheckUtc = evictedAtUtc;
            // Only finished trackers are dropped, so an order still being tracked keeps its state.
            if (trackedOrders.TryGetValue(evictedKey, out var evictedTracker) && IsOrderFinished(evictedTracker.Snapshot))
                trackedOrders.Remove(evictedKey);
            pendingOrders.TryRemove(evictedKey, out _);
            activeSubscriptions.TryRemove(evictedKey, out _);
        }
    }

    private void RecordOrderSubmission(OrderSnapshot order, long orderKey)
    {
        // Only finished orders are recorded.
        if (!IsOrderFinished(order)) return;
        lock (syncRoot)
            PruneRecentOrders(orderKey, order.SubmittedAtUtc);
    }

    private OrderSnapshot ResolveOrderSnapshot(OrderSnapshot order, out bool changed, bool force = false)
    {
        long orderKey = HashOrderId(order.AlpacaOrderId);
        OrderSnapshot resolved;
        lock (syncRoot)
            resolved = ReconcileTrackedOrder(order, out changed, force);
        // Outside crypto mode, orderIndex gets the fill once any quantity has filled or the order
        // has finished.
        if (!UseCrypto && (resolved.FilledQuantity > 0m || IsOrderFinished(resolved)))
            orderIndex.ApplyFill(orderKey, resolved.FilledQuantity, IsOrderFinished(resolved));
        // Legs are resolved with the same force flag, and their results and changed flags are
        // discarded.
        if (order.Legs != null)
            foreach (var leg in order.Legs)
                ResolveOrderSnapshot(leg, out _, force);
        return resolved;
    }
}
