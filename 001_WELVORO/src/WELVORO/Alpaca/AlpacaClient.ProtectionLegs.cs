/*
 * Helpers for a broker client's protection orders after a position is reduced. BuildProtectionLegs
 * spreads a close volume over close records in list order and keeps a stop-loss/take-profit leg
 * for whatever volume each record still holds. ResolveExitSide works out the entry side of the
 * position's orders by trying the order index, then known order snapshots, then linked child
 * orders, then the position itself. CancelOrders passes each order to SyncOrder, except in crypto
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.LiveBroker;
using OpenAPI.Net;
using Orders;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource,
    ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy
{
    private static ProtectionOrder[] BuildProtectionLegs(IReadOnlyList<PositionCloseRecord> closeRecords, decimal closeVolume)
    {
        // A negative close volume is clamped to zero, so no volume is allocated and each record
        // keeps its full pre-close volume.
        decimal unallocatedVolume = Math.Max(decimal.Zero, closeVolume);
        var legs = new List<ProtectionOrder>();
        foreach (PositionCloseRecord record in closeRecords)
        {
            // Allocation is greedy in list order. For example, with a close of 5 and records
            // allocating 3 then 4 against 10 and 6 held, the first takes 3 and leaves 7, and the
            // second takes 2 and leaves 4.
            decimal allocatedVolume = Math.Min(record.AllocatedCloseVolume, unallocatedVolume);
            unallocatedVolume -= allocatedVolume;
            decimal remainingVolume = Math.Max(decimal.Zero, record.RemainingVolumeBeforeClose - allocatedVolume);
            // A leg is only made when volume is left and the record has a stop-loss or
            // take-profit.
            if (remainingVolume > decimal.Zero && (record.StopLoss.HasValue || record.TakeProfit.HasValue))
            {
                legs.Add(new ProtectionOrder(record.EntryOrderId, remainingVolume, record.StopLoss, record.TakeProfit, false));
            }
        }

        return legs.ToArray();
    }

    private ProtoOATradeSide ResolveExitSide(IReadOnlyList<long> orderIds, string symbol, IReadOnlyList<OrderSnapshot> orders, Position position)
    {
        // Non-positive and duplicate ids are dropped and the rest sorted, so the lowest matching
        // id decides the side.
        long[] ids = orderIds.Where(id => id > 0).Distinct().Order().ToArray();

        foreach (long id in ids)
        {
            if (orderIndex.TryGetEntry(id, out BracketOrder entry)
                && (entry.Side == (int)ProtoOATradeSide.Buy || entry.Side == (int)ProtoOATradeSide.Sell))
            {
                return (ProtoOATradeSide)entry.Side;
            }
        }

        Dictionary<long, OrderSnapshot> symbolOrders = CollectSymbolOrders(symbol);
        foreach (OrderSnapshot order in FlattenOrders(orders))
        {
            // Snapshot orders overwrite cached entries that share the same hashed id.
            symbolOrders[HashOrderId(order.AlpacaOrderId)] = order;
        }

        HashSet<long> idSet = ids.ToHashSet();
        foreach (long id in ids)
        {
            if (symbolOrders.TryGetValue(id, out OrderSnapshot knownOrder))
            {
                return knownOrder.Side;
            }
        }

        foreach (OrderSnapshot order in FlattenOrders(orders))
        {
            if (!string.Equals(order.Symbol, symbol, StringComparison.OrdinalIgnoreCase) || IsOrderFinished(order))
            {
                continue;
            }

            if (orderIndex.TryGetEntryOrderId(HashOrderId(order.AlpacaOrderId), out long entryOrderId) && idSet.Contains(entryOrderId))
            {
                // A child of one of the entries sits on the opposite side, so it is flipped back
                // to give the entry side.
                return order.Side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
            }

            if (string.IsNullOrWhiteSpace(order.ParentAlpacaOrderId))
            {
                continue;
            }

            if (idSet.Contains(HashOrderId(order.ParentAlpacaOrderId)))
            {
                return order.Side == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
            }
        }

        if (position != null)
        {
            return position.IsShort ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
        }

        // With no match and no position, the side defaults to Buy.
        return ProtoOATradeSide.Buy;
    }

    private void CancelOrders(IEnumerable<OrderSnapshot> orders)
    {
        // In crypto mode no order is synced.
        if (UseCrypto)
        {
            return;
        }

        foreach (OrderSnapshot order in orders)
        {
            SyncOrder(order, null, false);
        }
    }
}
