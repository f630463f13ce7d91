/*
 * Works out how much of an entry order's filled quantity is still open, by merging order snapshots
 * for one symbol and subtracting the filled protection orders and close allocations that
 * orderIndex links to that entry. The helpers read the shared trackedOrders map only while holding
 * syncRoot. Filled quantity and terminal state are combined from three sources: orderIndex, a
 * caller-supplied snapshot dictionary and tracked stream state. ResolveRootOrderId maps an order
 * back to its entry, and FindProtectionStopPrice reads the stop price of a working protection
 * order for a position.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Orders;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
    {
        private decimal ComputeRemainingVolume(long entryOrderId, string symbol, ProtoOATradeSide side, IReadOnlyDictionary<long, decimal> knownFilledQuantities, IReadOnlyList<OrderSnapshot> recentOrders, IReadOnlyList<BrokerOrder> brokerOrders)
        {
            // The matcher supplies the lookup key here and later serves as the filter predicate
            // over brokerOrders.
            var entryMatcher = new EntryIdMatcher();
            entryMatcher.EntryId = entryOrderId;
            var symbolOrders = CollectSymbolOrders(symbol);
            // Recent orders overwrite the merged tracked snapshots with the same hashed id
            // whatever their UpdatedAtUtc, unlike the freshness rules inside CollectSymbolOrders.
            foreach (var recentOrder in EnumerateWithLegs(recentOrders))
            {
                symbolOrders[this.HashOrderId(recentOrder.AlpacaOrderId)] = recentOrder;
            }

            decimal filledQuantity;
            // A known fill counts only when positive; zero or a missing entry falls back to the
            // merged snapshot, and to 0 when the entry is not among them.
            if (knownFilledQuantities.TryGetValue(entryMatcher.EntryId, out var knownFilled) && knownFilled > 0.0m)
            {
                filledQuantity = knownFilled;
            }
            else
            {
                filledQuantity = symbolOrders.TryGetValue(entryMatcher.EntryId, out var entryOrder)
                    ? entryOrder.FilledQuantity
                    : 0.0m;
            }

            decimal protectedQuantity = default(decimal), closedQuantity = default(decimal);
            var protectionOrderIds = orderIndex.GetProtectionOrderIds(entryMatcher.EntryId);
            for (var index = 0; index < protectionOrderIds.Length; index++)
            {
                var protectionOrderId = protectionOrderIds[index];
                protectedQuantity += GetFilledQuantity(protectionOrderId, symbolOrders);
            }

            var closeAllocations = orderIndex.GetCloseAllocations(entryMatcher.EntryId);
            for (var index = 0; index < closeAllocations.Length; index++)
            {
                var allocation = closeAllocations[index];
                var closeFilled = this.GetFilledQuantity(allocation.CloseOrderId, symbolOrders);
                var closeTerminal = IsOrderTerminal(allocation.CloseOrderId, symbolOrders);
                // A finished close counts only what actually filled, while a close still working
                // counts its whole allocation; for an allocation of 10 with 4 filled, a terminal
                // close adds 4 and a working one adds 10.
                closedQuantity += closeTerminal
                    ? Math.Min(allocation.Volume, closeFilled)
                    : Math.Max(Math.Min(allocation.Volume, closeFilled), allocation.Volume);
            }

            // With no fill seen locally, the answer comes from broker orders matching the entry:
            // the largest remaining quantity among them, or 0 when none match.
            if (filledQuantity <= 0.0m)
            {
                return brokerOrders.Where(entryMatcher.MatchesEntryId).Select(DelegateCache.Instance.GetRemainingOfPositionC).DefaultIfEmpty(0m).Max();
            }

            // Clamped at zero: filled 10, protected 3, closed 4 gives 3, and if 12 were subtracted
            // the result would be 0 rather than -2.
            return Math.Max(0.0m, filledQuantity - protectedQuantity - closedQuantity);
        }

        /// <summary>
        /// Builds a hashed-id map of one symbol's tracked orders, with legs merged first and
        /// top-level snapshots second, so that a top-level order can inherit a parent id recorded
        /// on its leg entry.
        /// </summary>
        private Dictionary<long, OrderSnapshot> CollectSymbolOrders(string symbol)
        {
            var orders = new Dictionary<long, OrderSnapshot>();
            var lockObject = syncRoot;
            var lockTaken = false;
            try
            {
                // The lockTaken form lets the finally block release the monitor only if it was
                // actually acquired.
                Monitor.Enter(lockObject, ref lockTaken);
                foreach (var tracked in trackedOrders.Values)
                {
                    var snapshot = tracked.Snapshot;
                    // Symbols compare case-insensitively; tracked orders with null Legs add
                    // nothing in this pass.
                    if (!string.Equals(snapshot.Symbol, symbol, StringComparison.OrdinalIgnoreCase) || snapshot.Legs == null)
                    {
                        continue;
                    }

                    foreach (var leg in EnumerateWithLegs(snapshot.Legs))
                    {
                        var legOrderId = this.HashOrderId(leg.AlpacaOrderId);
                        if (orders.TryGetValue(legOrderId, out var existing))
                        {
                            // On a duplicate id a finished entry is never replaced; an unfinished
                            // newcomer older than the existing entry is dropped, and any other
                            // newcomer, including a finished one, wins.
                            if (IsOrderFinished(existing))
                            {
                                continue;
                            }

                            if (!IsOrderFinished(leg) && leg.UpdatedAtUtc < existing.UpdatedAtUtc)
                            {
                                continue;
                            }
                        }

                        orders[legOrderId] = leg;
                    }
                }

                foreach (var tracked in trackedOrders.Values)
                {
                    var snapshot = tracked.Snapshot;
                    if (!string.Equals(snapshot.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var orderId = this.HashOrderId(snapshot.AlpacaOrderId);
                    var hasExisting = orders.TryGetValue(orderId, out var existing);
                    // A top-level snapshot yields only when it is unfinished and the existing
                    // entry is finished or newer; a finished snapshot always replaces it.
                    if (hasExisting && !IsOrderFinished(snapshot) && (IsOrderFinished(existing) || snapshot.UpdatedAtUtc < existing.UpdatedAtUtc))
                    {
                        continue;
                    }

                    // A missing parent id is filled from the entry being replaced or, failing
                    // that, from the orderIndex record, using a with copy rather than changing the
                    // tracked snapshot.
                    if (string.IsNullOrWhiteSpace(snapshot.ParentAlpacaOrderId))
                    {
                        var parentAlpacaOrderId = hasExisting ? existing.ParentAlpacaOrderId : null;
                        if (string.IsNullOrWhiteSpace(parentAlpacaOrderId) && orderIndex.TryGetOrder(orderId, out var record))
                        {
                            parentAlpacaOrderId = record.ParentAlpacaOrderId;
                        }

                        if (!string.IsNullOrWhiteSpace(parentAlpacaOrderId))
                        {
                            snapshot = snapshot with { ParentAlpacaOrderId = parentAlpacaOrderId };
                        }
                    }

                    orders[orderId] = snapshot;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }

            return orders;
        }

        /// <summary>
        /// Returns the entry (root) order id for an order, or 0 when none can be established; the
        /// index mapping is tried first, then the parent link.
        /// </summary>
        private long ResolveRootOrderId(long orderId, OrderSnapshot order, IReadOnlyDictionary<long, OrderSnapshot> knownOrders)
        {
            if (orderIndex.TryGetEntryOrderId(orderId, out var entryOrderId))
            {
                return entryOrderId;
            }

            if (string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId))
            {
                return 0L;
            }

            var parentOrderId = this.HashOrderId(order.ParentAlpacaOrderId);
            // A parent that orderIndex already knows as an entry is accepted without further
            // checks.
            if (orderIndex.TryGetEntry(parentOrderId, out _))
            {
                return parentOrderId;
            }

            // Otherwise the parent must be in knownOrders, on the opposite side, and carry one of
            // the two order classes from the resources, compared after trimming and lower-casing.
            var isLinkedParent = knownOrders.TryGetValue(parentOrderId, out var parentOrder) && parentOrder.Side != order.Side;
            if (isLinkedParent)
            {
                var orderClass = parentOrder.OrderClass?.Trim().ToLowerInvariant();
                isLinkedParent = orderClass == Resources.Messages.CQ() || orderClass == Resources.Messages.Cq();
            }

            return isLinkedParent ? parentOrderId : 0L;
        }

        /// <summary>
        /// Takes the largest of the index's filled quantity, the optional snapshot's and the
        /// tracked order's snapshot or stream-applied cumulative fill, so a lagging source never
        /// lowers the result.
        /// </summary>
        private decimal GetFilledQuantity(long orderId, IReadOnlyDictionary<long, OrderSnapshot>? knownOrders = null)
        {
            var filledQuantity = orderIndex.GetFilledQuantity(orderId);
            OrderSnapshot knownOrder;
            if (knownOrders != null
                && knownOrders.TryGetValue(orderId, out knownOrder))
            {
                filledQuantity = Math.Max(filledQuantity, knownOrder.FilledQuantity);
            }

            var lockObject = syncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                if (trackedOrders.TryGetValue(orderId, out var tracked))
                {
                    filledQuantity = Math.Max(filledQuantity, Math.Max(tracked.Snapshot.FilledQuantity, tracked.StreamAppliedCumulativeFilledQuantity));
                }
            }

            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }

            return filledQuantity;
        }

        /// <summary>
        /// Returns true as soon as any source reports the order finished, checking the supplied
        /// snapshots, then tracked orders under the lock, then the index record's IsTerminal flag.
        /// </summary>
        private bool IsOrderTerminal(long orderId, IReadOnlyDictionary<long, OrderSnapshot>? knownOrders = null)
        {
            if (knownOrders != null && knownOrders.TryGetValue(orderId, out var knownOrder) && IsOrderFinished(knownOrder))
            {
                return true;
            }

            var lockObject = syncRoot;
            var lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                if (trackedOrders.TryGetValue(orderId, out var tracked) && IsOrderFinished(tracked.Snapshot))
                {
                    return true;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }

            return orderIndex.TryGetOrder(orderId, out var record) && record.IsTerminal;
        }

        /// <summary>
        /// Returns null when the order is not tracked; the return inside try still releases the
        /// lock through finally.
        /// </summary>
        private OrderSnapshot? GetSnapshot(long orderId)
        {
            var lockObject = syncRoot;
            var lockTaken = false;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                return trackedOrders.TryGetValue(orderId, out var tracked)
                    ? tracked.Snapshot
                    : null;
            }

            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Collects the entry order ids of the given reductions as allowed parents and returns the
        /// stop price of the first working protection order for the position that the matcher
        /// accepts for this side, or null when no order matches.
        /// </summary>
        private decimal? FindProtectionStopPrice(long positionId, bool isBuy, IReadOnlyList<RemainingEntry> reductions)
        {
            var matcher = new BuyProtectionStopMatcher();
            matcher.ParentOrderIds = reductions.Select(DelegateCache.Instance.GetEntryOrderIdOfReduction).ToHashSet();
            matcher.IsBuy = isBuy;
            return GetWorkingProtectionOrders(positionId).FirstOrDefault(matcher.MatchesBuyProtectionStop)?.StopPrice;
        }
    }

}
