/*
 * Merges order snapshots from the REST API and the order stream into the tracked-order table, and
 * builds order trees from them for the protection logic. ReconcileTrackedOrder is the single place
 * where a tracked snapshot is replaced, and it refuses updates that would move an order backwards.
 * ResolveOrderTree walks a parent and its legs depth-first. It reconciles each node through either
 * the REST path or ResolveStreamedOrder, then keeps only branches that are still live or are
 * protection orders. Snapshots live in the shared trackedOrders map, and non-REST changes advance
 * orderRevision.
 */
namespace WELVORO.Alpaca;

using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.LiveBroker;
using Orders;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Reports through changed whether the stored snapshot was replaced or created. Updates that
    /// only fill in legs or ids still report false.
    /// </summary>
    private OrderSnapshot ReconcileTrackedOrder(OrderSnapshot order, out bool changed, bool fromRest = false) {
        OrderSnapshot result;
        long orderKey = HashOrderId(order.AlpacaOrderId);
        if (trackedOrders.TryGetValue(orderKey, out TrackedOrder tracked)) {
            // Stale input is one with a smaller fill, an older update time, or any change after
            // the tracked order has finished. For example, tracked 5 filled and incoming 3 filled
            // means the incoming snapshot is ignored.
            if (order.FilledQuantity < tracked.Snapshot.FilledQuantity
                || order.UpdatedAtUtc < tracked.Snapshot.UpdatedAtUtc
                || (IsOrderFinished(tracked.Snapshot) && !IsSameOrderState(tracked.Snapshot, order))) {
                // Legs are the one thing taken from a stale snapshot, and only when the tracked
                // copy has none.
                if (order.Legs != null && order.Legs.Count > 0 && (tracked.Snapshot.Legs == null || tracked.Snapshot.Legs.Count == 0)) {
                    tracked.Snapshot = tracked.Snapshot with { Legs = order.Legs };
                }
                changed = false;
                return tracked.Snapshot;
            }

            // Same fill, time and status means nothing changed. Ids the tracked copy lacks are
            // still merged in.
            if (order.FilledQuantity == tracked.Snapshot.FilledQuantity
                && order.UpdatedAtUtc == tracked.Snapshot.UpdatedAtUtc
                && order.OrderStatus == tracked.Snapshot.OrderStatus
                && string.Equals(order.RawStatus, tracked.Snapshot.RawStatus, StringComparison.OrdinalIgnoreCase)) {
                if (order.Legs != null && order.Legs.Count > 0 && (tracked.Snapshot.Legs == null || tracked.Snapshot.Legs.Count == 0)) {
                    tracked.Snapshot = tracked.Snapshot with { Legs = order.Legs };
                }
                if (!string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId) && !string.Equals(order.ParentAlpacaOrderId, tracked.Snapshot.ParentAlpacaOrderId, StringComparison.OrdinalIgnoreCase)) {
                    // The parent id is overwritten by any non-blank value that differs. The
                    // replaced-by id is only ever filled in, never changed.
                    tracked.Snapshot = tracked.Snapshot with { ParentAlpacaOrderId = order.ParentAlpacaOrderId };
                }
                if (!string.IsNullOrWhiteSpace(order.ReplacedByAlpacaOrderId) && string.IsNullOrWhiteSpace(tracked.Snapshot.ReplacedByAlpacaOrderId)) {
                    tracked.Snapshot = tracked.Snapshot with { ReplacedByAlpacaOrderId = order.ReplacedByAlpacaOrderId };
                }
                if (fromRest) {
                    // A REST read resets the stream-applied fill baseline to the broker's
                    // cumulative fill.
                    tracked.StreamAppliedCumulativeFilledQuantity = order.FilledQuantity;
                }
                changed = false;
                return tracked.Snapshot;
            }

            // Keeps previously known legs when the update carries none, so a leg-less stream event
            // cannot erase the tree.
            IReadOnlyList<OrderSnapshot> legs = (order.Legs != null && order.Legs.Count > 0) ? order.Legs : tracked.Snapshot.Legs;
            tracked.Snapshot = ReferenceEquals(legs, order.Legs) ? order : order with { Legs = legs };
            if (fromRest) {
                tracked.StreamAppliedCumulativeFilledQuantity = order.FilledQuantity;
            }
            else {
                // Stream updates mark the order so that later ResolveStreamedOrder calls keep it
                // unless newer data arrives.
                tracked.PreserveAcrossHealthyReconcile = true;
            }
            result = tracked.Snapshot;
        }
        else {
            // A first sighting from REST starts the stream-applied baseline at its current fill,
            // otherwise at 0.
            tracked = new TrackedOrder(order, fromRest ? order.FilledQuantity : 0m) {
                PreserveAcrossHealthyReconcile = !fromRest
            };
            trackedOrders[orderKey] = tracked;
            result = order;
        }

        if (!fromRest) {
            // Only stream-side changes advance the revision. checked throws OverflowException
            // instead of wrapping.
            orderRevision = checked(orderRevision + 1);
        }
        changed = true;
        if (IsOrderFinished(order)) {
            // Finished orders trigger pruning of older recent entries keyed by this order.
            PruneRecentOrders(orderKey, order.SubmittedAtUtc);
        }
        return result;
    }

    /// <summary>
    /// Returns null for an order already in visited and for dead branches. The caller shares
    /// visited across the whole walk.
    /// </summary>
    private OrderSnapshot ResolveOrderTree(OrderSnapshot order, ISet<long> visited, long? streamGeneration = null) {
        if (!visited.Add(HashOrderId(order.AlpacaOrderId))) {
            return null;
        }

        IReadOnlyList<OrderSnapshot> restLegs = order.Legs;
        OrderSnapshot withoutLegs = order with { Legs = null };
        OrderSnapshot effective;
        if (streamGeneration.HasValue) {
            // With a generation the stream-preferring path is used. Otherwise the node goes
            // through the REST reconcile with its legs stripped.
            effective = ResolveStreamedOrder(order, streamGeneration.Value);
        }
        else {
            effective = ReconcileTrackedOrder(withoutLegs, out _, true);
        }
        // Legs from the REST payload and legs already tracked are unioned by id.
        IReadOnlyList<OrderSnapshot> legs = MergeLegs(restLegs, effective.Legs);

        OrderSnapshot parent = effective with { Legs = null };
        bool isProtection = IsProtectionOrder(parent, order.OrderClass);
        // A protection order is normalised to the CR() class, whichever source supplied that
        // class.
        if (isProtection && !string.Equals(parent.OrderClass?.Trim(), Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase)) {
            parent = parent with { OrderClass = Resources.Messages.CR() };
        }

        bool isLive = !IsOrderFinished(parent) || IsOpenProtectionOrder(parent) || HasProtectionFill(parent);
        // Dead, non-protection branches are still walked so their legs get reconciled, but without
        // a generation and with nothing returned.
        if (!(isLive | isProtection)) {
            foreach (OrderSnapshot leg in legs) {
                ResolveOrderTree(leg, visited);
            }
            return null;
        }

        List<OrderSnapshot> children = new List<OrderSnapshot>(legs.Count);
        foreach (OrderSnapshot leg in legs) {
            OrderSnapshot child = ResolveOrderTree(leg, visited, streamGeneration);
            if (child != null) {
                // Legs without a parent id inherit this node's id.
                if (string.IsNullOrWhiteSpace(child.ParentAlpacaOrderId)) {
                    child = child with { ParentAlpacaOrderId = parent.AlpacaOrderId };
                }
                children.Add(child);
            }
        }

        // A finished parent survives only if some child is still alive.
        if (IsOrderFinished(parent) && children.Count == 0)
        {
            return null;
        }

        return parent with { Legs = children.Count == 0 ? null : children.ToArray() };
    }

    /// <summary>
    /// Picks which snapshot the stream view should use. It only writes back when the order is
    /// marked to be preserved.
    /// </summary>
    private OrderSnapshot ResolveStreamedOrder(OrderSnapshot order, long streamGeneration) {
        long orderKey = HashOrderId(order.AlpacaOrderId);
        if (!trackedOrders.TryGetValue(orderKey, out TrackedOrder tracked)) {
            return order;
        }

        // Within a generation that was already applied, the tracked copy wins outright.
        if (tracked.LastStreamGeneration == streamGeneration) {
            return tracked.Snapshot;
        }
        if (!tracked.PreserveAcrossHealthyReconcile) {
            // Orders not marked by a stream update take the incoming snapshot as is.
            return order;
        }

        OrderSnapshot current = tracked.Snapshot;
        // Same staleness rules as ReconcileTrackedOrder: lower fill, older time, or a change after
        // finishing keeps the current snapshot.
        if (order.FilledQuantity < current.FilledQuantity) {
            return current;
        }
        if (order.UpdatedAtUtc < current.UpdatedAtUtc) {
            return current;
        }
        if (IsOrderFinished(current) && !IsSameOrderState(current, order)) {
            return current;
        }

        tracked.Snapshot = order;
        return order;
    }

    private static IReadOnlyList<OrderSnapshot> MergeLegs(
    IReadOnlyList<OrderSnapshot> restLegs,
    IReadOnlyList<OrderSnapshot> effectiveLegs)
    {
        // Null lists count as empty. Ids are grouped case-insensitively, each group is collapsed
        // by AggregateOrders, and the result is ordered by submit time and then by ordinal id.
        return (restLegs ?? Array.Empty<OrderSnapshot>())
            .Concat(effectiveLegs ?? Array.Empty<OrderSnapshot>())
            .GroupBy(leg => leg.AlpacaOrderId, StringComparer.OrdinalIgnoreCase)
            .Select(AggregateOrders)
            .OrderBy(leg => leg.SubmittedAtUtc)
            .ThenBy(leg => leg.AlpacaOrderId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Priority is finished over unfinished, then larger fill, then later update time. On a full
    /// tie the candidate wins, so a 2 filled finished order beats a 4 filled open one.
    /// </summary>
    private static OrderSnapshot PickNewerOrder(OrderSnapshot current, OrderSnapshot candidate) {
        if (IsOrderFinished(current) != IsOrderFinished(candidate)) {
            return IsOrderFinished(candidate) ? candidate : current;
        }
        if (current.FilledQuantity != candidate.FilledQuantity) {
            return candidate.FilledQuantity > current.FilledQuantity ? candidate : current;
        }
        if (current.UpdatedAtUtc != candidate.UpdatedAtUtc) {
            return candidate.UpdatedAtUtc > current.UpdatedAtUtc ? candidate : current;
        }

        return candidate;
    }

    /// <summary>
    /// True only for filled orders whose class is CQ() or Cq(). Any other status returns false.
    /// </summary>
    private static bool IsOpenProtectionOrder(OrderSnapshot order) {
        if (order.OrderStatus == ProtoOAOrderStatus.OrderStatusFilled) {
            return string.Equals(order.OrderClass?.Trim(), Resources.Messages.CQ(), StringComparison.OrdinalIgnoreCase) || string.Equals(order.OrderClass?.Trim(), Resources.Messages.Cq(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Detects a cancelled or expired CQ()/Cq() order that still has a positive fill.
    /// </summary>
    private static bool HasProtectionFill(OrderSnapshot order) {
        bool terminal = order.OrderStatus == ProtoOAOrderStatus.OrderStatusExpired || order.OrderStatus == ProtoOAOrderStatus.OrderStatusCancelled;
        if (!terminal || !(order.FilledQuantity > 0m)) {
            return false;
        }

        return string.Equals(order.OrderClass?.Trim(), Resources.Messages.CQ(), StringComparison.OrdinalIgnoreCase) || string.Equals(order.OrderClass?.Trim(), Resources.Messages.Cq(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The class may come from the snapshot or from the REST payload. A match also needs either a
    /// replacement id or a raw status equal to bZ().
    /// </summary>
    private static bool IsProtectionOrder(OrderSnapshot order, string restOrderClass = null) {
        if (string.Equals(order.OrderClass?.Trim(), Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(restOrderClass != null ? restOrderClass.Trim() : null, Resources.Messages.CR(), StringComparison.OrdinalIgnoreCase)) {
            return !string.IsNullOrWhiteSpace(order.ReplacedByAlpacaOrderId) || string.Equals(order.RawStatus, Resources.Messages.bZ(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}
