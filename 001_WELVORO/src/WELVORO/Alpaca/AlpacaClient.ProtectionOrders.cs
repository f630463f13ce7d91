/*
 * Builds the protection orders for one symbol from a list of broker order snapshots, keeping only
 * orders on the expected side. Orders are matched by symbol, ignoring case, and then sorted by
 * their trimmed, lower-cased order class into three paths: legs of filled parents on the opposite
 * side, an order of the CR class with its legs, and standalone limit, stop or stop-limit orders
 * that are still working. The class's orderIndex supplies ownership and position links. Hashed ids
 * keep each order from being emitted twice, and a final pass marks orders that share a group key
 * as paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
{
    /// <summary>
    /// Returns an empty array when nothing matches. Parents on the side opposite to expectedSide
    /// contribute only through their legs.
    /// </summary>
    private BrokerOrder[] BuildProtectionOrders(string symbol, IReadOnlyList<OrderSnapshot> orders, ProtoOATradeSide expectedSide)
    {
        List<BrokerOrder> result = new List<BrokerOrder>();
        // Holds the hashed ids already emitted, so a leg reached both through its parent and as
        // its own entry in orders is added once, by whichever path reaches it first.
        HashSet<long> seenOrderIds = new HashSet<long>();
        foreach (var parent in orders.Where(order => string.Equals(order.Symbol, symbol, StringComparison.OrdinalIgnoreCase))) {
            long parentOrderId = this.HashOrderId(parent.AlpacaOrderId);
            string orderClass = parent.OrderClass?.Trim().ToLowerInvariant();
            // The owned flag is true if IsOwnedProtectionOrder says so, or if the index knows the
            // hashed id as an entry or through an entry order id. It is copied onto every snapshot
            // built from this parent, legs included.
            bool isOwned = IsOwnedProtectionOrder(parent) || this.orderIndex.TryGetEntry(parentOrderId, out _) || this.orderIndex.TryGetEntryOrderId(parentOrderId, out _);
            bool isBracketClass = orderClass == Resources.Messages.CQ() || orderClass == Resources.Messages.Cq();

            if (isBracketClass && parent.Side != expectedSide) {
                // A finished parent needs any positive fill, while a working parent must be
                // completely filled. For example, quantity 10 with 4 filled is skipped while the
                // parent is working but kept once it is finished.
                bool lacksFill = IsOrderFinished(parent) ? parent.FilledQuantity <= decimal.Zero : parent.FilledQuantity < parent.Quantity;
                if (lacksFill) {
                    continue;
                }

                OrderSnapshot[] children = FlattenOrders(parent.Legs).Where(item => item.Side == expectedSide).ToArray();
                // True only when at least two legs on the expected side exist.
                bool hasChildren = children.Length > 1;
                for (int i = 0; i < children.Length; i++) {
                    var leg = children[i];
                    long orderId = this.HashOrderId(leg.AlpacaOrderId);
                    if (seenOrderIds.Add(orderId)) {
                        string groupKey = this.ResolveGroupKey(orderId, leg, parent.AlpacaOrderId);
                        result.Add(BuildOrderSnapshot(leg, orderId, groupKey, parentOrderId, hasChildren, isOwned));
                    }
                }

                // These parents never fall through to the standalone checks below.
                continue;
            }

            if (orderClass == Resources.Messages.CR() && parent.Side == expectedSide) {
                // When the parent maps to an entry order id, that id becomes the position id of
                // every leg; otherwise each leg looks up its own mapping.
                long? positionId = this.orderIndex.TryGetEntryOrderId(parentOrderId, out var entryOrderId) ? entryOrderId : default(long?);
                List<OrderSnapshot> child = new List<OrderSnapshot>();
                // A finished parent is left out, but its legs are still considered.
                if (!IsOrderFinished(parent)) {
                    child.Add(parent);
                }

                child.AddRange(FlattenOrders(parent.Legs).Where(item => item.Side == expectedSide));
                bool hasChildren = child.Count > 1;
                foreach (var leg in child) {
                    long orderId = this.HashOrderId(leg.AlpacaOrderId);
                    if (!seenOrderIds.Add(orderId)) {
                        continue;
                    }

                    long? childPositionId = positionId ?? (this.orderIndex.TryGetEntryOrderId(orderId, out var mappedId) ? mappedId : default(long?));
                    string groupKey = this.ResolveGroupKey(orderId, leg, parent.AlpacaOrderId);
                    result.Add(BuildOrderSnapshot(leg, orderId, groupKey, childPositionId, hasChildren, isOwned));
                }

                continue;
            }

            // Remaining orders must be on the expected side, unfinished, and not replaced by
            // another order.
            if (parent.Side != expectedSide || IsOrderFinished(parent) || this.HasReplacement(parentOrderId)) {
                continue;
            }

            // Orders outside the two bracket-class values pass. A bracket-class order passes only
            // if it has no legs and is not an indexed entry.
            bool isStandalone = !isBracketClass || ((parent.Legs == null || parent.Legs.Count == 0) && !this.orderIndex.TryGetEntry(parentOrderId, out _));
            if (!isStandalone || IsOrderFinished(parent, orders)) {
                continue;
            }

            ProtoOAOrderType orderType = parent.OrderType;
            if (orderType != ProtoOAOrderType.Limit && orderType != ProtoOAOrderType.Stop && orderType != ProtoOAOrderType.StopLimit) {
                continue;
            }

            if (!seenOrderIds.Add(parentOrderId)) {
                continue;
            }

            long? parentPositionId;
            // The position link comes from the explicit parent id when it is set, then from the
            // index mapping, and is otherwise null.
            if (!string.IsNullOrWhiteSpace(parent.ParentAlpacaOrderId)) {
                parentPositionId = this.HashOrderId(parent.ParentAlpacaOrderId);
            } else if (this.orderIndex.TryGetEntryOrderId(parentOrderId, out var mappedOrderId)) {
                parentPositionId = mappedOrderId;
            } else {
                parentPositionId = default(long?);
            }

            string parentOrderCode = this.ResolveGroupKey(parentOrderId, parent, default(string));
            result.Add(BuildOrderSnapshot(parent, parentOrderId, parentOrderCode, parentPositionId, false, isOwned));
        }

        // Keys that differ only in case fall into one group.
        Dictionary<string, int> groupCounts = result
            .Where(order => !string.IsNullOrWhiteSpace(order.GroupKey))
            .GroupBy(order => order.GroupKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < result.Count; i++) {
            var candidate = result[i];
            // An order is flagged as paired only when another emitted order shares its non-blank
            // group key. For example, a stop leg and a limit leg with the same key are both
            // flagged, while a lone order keeps its existing flag.
            if (candidate.IsOcoPaired || string.IsNullOrWhiteSpace(candidate.GroupKey) || groupCounts.GetValueOrDefault(candidate.GroupKey) <= 1) {
                continue;
            }

            result[i] = candidate with { IsOcoPaired = true };
        }

        return result.ToArray();
    }
}
