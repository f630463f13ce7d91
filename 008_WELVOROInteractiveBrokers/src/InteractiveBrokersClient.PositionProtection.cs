/*
 * Derives protection state for positions from tracked orders and the order link store.
 * GetWorkingProtectionOrders keeps accepted orders that resolve to a linked entry order whose fill
 * has begun, and reports each one's unfilled volume, newest first. SyncProtectionFromOrders uses
 * that list to set a position's stop loss and take profit. It does so only when opposite-side
 * orders cover the position's full volume at a single price. Both amend methods route into
 * AmendProtectionCore; the owned variant validates its entry order ids first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : IInteractiveBrokersClient, System.IDisposable, ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource
    , IInteractiveBrokersProtectedOrders
    , ILiveBrokerPositionProtectionCapabilities
    , ILiveBrokerPositionUnrealizedPnlSource
    , ILiveBrokerProtectionOrderSource
    , ILiveBrokerNativeProtectionExecutionSource
    , ILiveBrokerExecutionFeeSource
    , ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>
    , ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>
    ,ILiveBrokerOwnedExitOrderProbe
    , ILiveBrokerProtectionResizePolicy
    , ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Maps each entry order id to the summed executed volume of its linked protection orders plus
    /// its other tracked child orders on the same conid. An entry with nothing linked maps to 0.
    /// </summary>
    private Dictionary<long, long> CalculatePositionFees(long conid, IReadOnlyList<long> entryOrderIds)
    {
        var result = new Dictionary<long, long>();
        foreach (var entryOrderId in entryOrderIds)
        {
            long executedVolume = 0L;
            var protectionOrderIds = orderLinkStore.GetProtectionOrderIds(entryOrderId);
            for (int index = 0; index < protectionOrderIds.Length; index++)
            {
                long protectionOrderId = protectionOrderIds[index];
                // The checked addition throws OverflowException instead of wrapping when the sums
                // are huge.
                executedVolume = checked(executedVolume + this.GetExecutedVolume(protectionOrderId));
            }

            var childOrders = from order in trackedOrders.Values
                where order.ParentOrderId == entryOrderId && order.Conid == conid
                select order;
            // The Contains check skips children already counted as protection orders, so each
            // order adds once. Example: links {7}, with children 7 and 9 executed 2 and 3, gives 2
            // + 3 = 5.
            foreach (var childOrder in childOrders)
                if (!orderLinkStore.GetProtectionOrderIds(entryOrderId).Contains(childOrder.OrderId))
                    executedVolume = checked(executedVolume + this.GetExecutedVolume(childOrder.OrderId));

            result[entryOrderId] = executedVolume;
        }

        return result;
    }

    public IReadOnlyList<LiveBrokerProtectionOrder> GetWorkingProtectionOrders(long symbolId)
    {
        var result = new List<LiveBrokerProtectionOrder>();
        foreach (var order in this.trackedOrders.Values)
        {
            // Only accepted orders whose Conid equals the requested id qualify.
            if (order.Conid != symbolId || order.Status != ProtoOAOrderStatus.OrderStatusAccepted)
                continue;

            // The entry is resolved from a close-order link first, then from a linked parent. If
            // it stays 0, the order is unlinked and skipped at the next check.
            long entryOrderId = 0L;
            if (orderLinkStore.TryGetEntryIdForClose(order.OrderId, out var closeEntryOrderId))
                entryOrderId = closeEntryOrderId;
            else if (order.ParentOrderId.GetValueOrDefault() > 0L && orderLinkStore.TryGetLink(order.ParentOrderId.Value, out _))
                entryOrderId = order.ParentOrderId.Value;

            if (entryOrderId <= 0L)
                continue;

            if (order.ParentOrderId.GetValueOrDefault() > 0L)
            {
                long parentOrderId = order.ParentOrderId.Value;
                // A parent still in flight hides the child. So does a pending parent: an accepted
                // parent is pending until its executed volume reaches its volume, and any other
                // status counts as pending while nothing has executed. Example: an accepted parent
                // of 100 with 40 executed hides its children.
                bool parentInFlight = orderLinkStore.GetInFlightByConid(null).Any(reference => reference.NativeOrderId == parentOrderId);
                bool parentPending = false;
                if (trackedOrders.TryGetValue(parentOrderId, out var parentOrder))
                {
                    long parentExecutedVolume = System.Math.Max(parentOrder.ExecutedVolume, this.GetExecutedVolume(parentOrderId));
                    parentPending = parentOrder.Status == ProtoOAOrderStatus.OrderStatusAccepted
                        ? parentExecutedVolume < parentOrder.Volume
                        : parentExecutedVolume <= 0L;
                }

                if (parentInFlight | parentPending)
                    continue;
            }
            else if (trackedOrders.TryGetValue(entryOrderId, out var entryOrder)
                && entryOrder.Status == ProtoOAOrderStatus.OrderStatusAccepted
                && System.Math.Max(entryOrder.ExecutedVolume, this.GetExecutedVolume(entryOrderId)) <= 0L)
            {
                // Orders without a parent are also hidden while their accepted entry order has no
                // fill at all.
                continue;
            }

            // Clamped at zero, so volume 10 with 4 executed reports 6, and overfilled or filled
            // orders are dropped.
            long remainingVolume = System.Math.Max(0L, order.Volume - order.ExecutedVolume);
            if (remainingVolume <= 0L)
                continue;

            // The link's label wins over the order's own trade label. The chosen label decides the
            // algorithm-order flag.
            string label = orderLinkStore.TryGetLink(entryOrderId, out var link)
                ? link.Label
                : order.ProtoOrder.TradeData?.Label;
            decimal? stopPrice = order.StopPrice.HasValue ? (decimal)order.StopPrice.Value : null;
            decimal? limitPrice = order.LimitPrice.HasValue ? (decimal)order.LimitPrice.Value : null;

            result.Add(new LiveBrokerProtectionOrder(order.OrderId, symbolId, order.Side == ProtoOATradeSide.Buy, remainingVolume, stopPrice, limitPrice, entryOrderId, BrokerOrderLabelRules.IsAlgorithmOrderLabel(label)));
        }

        // Sorted by descending order id, so the highest ids come first.
        return result.OrderByDescending(protection => protection.OrderId).ToArray();
    }

    public Task<IReadOnlyCollection<long>> FindOwnExitOrdersAsync(
        long symbolId,
        IReadOnlyList<long> candidateOrderIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(candidateOrderIds, nameof(candidateOrderIds));
        // Matching is delegated entirely to the link store.
        return Task.FromResult<IReadOnlyCollection<long>>(orderLinkStore.GetMatchingCloseOrderIds(symbolId, candidateOrderIds));
    }

    private void SyncProtectionFromOrders(ProtoOAPosition position)
    {
        // Both values are cleared first, so a stale price is never kept when no qualifying order
        // set is found.
        position.ClearStopLoss();
        position.ClearTakeProfit();
        // Protection for a sell position is buy orders and vice versa.
        var protectionOrders = GetWorkingProtectionOrders(position.PositionId)
            .Where(order => order.IsBuy == (position.TradeData.TradeSide == ProtoOATradeSide.Sell))
            .ToArray();
        // The first pass sets the stop loss from stop prices; the second sets the take profit from
        // limit prices.
        bool[] useStopPrices = { true, false };
        for (int index = 0; index < useStopPrices.Length; index++)
        {
            bool useStopPrice = useStopPrices[index];
            var pricedOrders = protectionOrders
                .Where(order => (useStopPrice ? order.StopPrice : order.LimitPrice).HasValue)
                .ToArray();
            var prices = pricedOrders
                .Select(order => useStopPrice ? order.StopPrice : order.LimitPrice)
                .Distinct()
                .ToArray();
            // Priced orders must cover the position's volume and share one distinct price.
            // Example: position 10 with stops of 6 and 4 at 1.2 gives stop loss 1.2. Stops at 1.2
            // and 1.3 leave it cleared.
            if (pricedOrders.Sum(order => order.Volume) < position.TradeData.Volume)
                continue;
            if (prices == null || prices.Length != 1)
                continue;
            decimal? price = prices[0];
            if (!price.HasValue)
                continue;

            decimal value = price.GetValueOrDefault();
            if (useStopPrice)
                position.StopLoss = (double)value;
            else
                position.TakeProfit = (double)value;
        }
    }

    public Task<ProtoOAExecutionEvent> AmendPositionProtectionAsync(
        long positionId,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default)
    {
        // This path passes no entry order ids, holder volume or entries.
        return AmendProtectionCore(positionId, null, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken, null, null);
    }

    public Task<ProtoOAExecutionEvent> AmendOwnedPositionProtectionAsync(
        long positionId,
        IReadOnlyList<long> entryOrderIds,
        double? stopLoss = null,
        double? takeProfit = null,
        bool clearStopLoss = false,
        bool clearTakeProfit = false,
        CancellationToken cancellationToken = default,
        long? holderVolume = null,
        IReadOnlyList<LiveBrokerOwnedEntry> entries = null)
    {
        ArgumentNullException.ThrowIfNull(entryOrderIds, Resources.Messages.Fv());
        // An empty list or any non-positive id is rejected before AmendProtectionCore runs. The
        // exception is marked as not sent.
        if (entryOrderIds.Count == 0 || entryOrderIds.Any(orderId => orderId <= 0L))
            throw LiveBrokerExceptionData.MarkSubmissionNotSent(new ArgumentException(Resources.Messages.FW()));

        return AmendProtectionCore(positionId, entryOrderIds, stopLoss, takeProfit, clearStopLoss, clearTakeProfit, cancellationToken, holderVolume, entries);
    }

    /// <summary>
    /// True only for a tracked order whose raw status matches one of four resource strings,
    /// ignoring case. Untracked ids return false.
    /// </summary>
    private bool IsWorkingOrder(long orderId)
    {
        if (this.trackedOrders.TryGetValue(orderId, out var order))
        {
            if (string.Equals(order.RawStatus, Resources.Messages.Fw(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.RawStatus, Resources.Messages.FX(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.RawStatus, Resources.Messages.Fx(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(order.RawStatus, Resources.Messages.FY(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}
