/*
 * Builds views of broker orders that hang off a given set of bracket parent ids for one contract.
 * BuildOrderSnapshots walks the cancelled-order ids, keeps terminal orders for this account and
 * contract, and resolves each order's parent through fallbacks. It reports each such order's
 * remaining and filled quantity. SumUnfilledByFamily totals GetFilledAmount per family over ids
 * from the link store plus matching pending orders. Both read shared state: brokerOrdersById,
 * pendingOrders, orderLinkStore and cancelledOrderIds.
 */
using System.Net.Sockets;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : ILiveBrokerAccountPositions, IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    private Trading.OrderSnapshot[] BuildOrderSnapshots(long nativeConId, IReadOnlyCollection<long> brackets)
    {
        // An empty bracket list returns the shared empty array without scanning any orders.
        if (brackets.Count == 0)
        {
            return Array.Empty<Trading.OrderSnapshot>();
        }

        var bracketSet = brackets.ToHashSet();
        var result = new List<Trading.OrderSnapshot>();
        // Only ids in cancelledOrderIds are candidates. Each is skipped if it is unknown, belongs
        // to another account or contract, or is not yet terminal.
        foreach (var brokerOrderId in cancelledOrderIds.Keys)
        {
            if (!brokerOrdersById.TryGetValue(brokerOrderId, out var order) || order.Account != AccountCode || order.Conid != nativeConId || !IsTerminalOrderStatus(order.Status))
            {
                continue;
            }

            // The parent is looked up in order: ParentId, then the link store's entry for a close,
            // then the pending order's FamilyId. The first that lies in the bracket set wins. The
            // int.MaxValue check guards the cast, since pendingOrders is keyed by int.
            long parentBrokerOrderId = 0;
            if (order.ParentId > 0 && bracketSet.Contains(order.ParentId))
            {
                parentBrokerOrderId = order.ParentId;
            }
            else if (orderLinkStore.TryGetEntryIdForClose(order.Id, out var entryId) && bracketSet.Contains(entryId))
            {
                parentBrokerOrderId = entryId;
            }
            else if (order.ClientId == configuration.TwsClientId && order.Id <= int.MaxValue && pendingOrders.TryGetValue((int)order.Id, out var candidateOpenOrder)
                && (candidateOpenOrder.Role == Resources.Messages.CU() || candidateOpenOrder.Role == Resources.Messages.CV())
                && bracketSet.Contains(candidateOpenOrder.FamilyId))
            {
                parentBrokerOrderId = candidateOpenOrder.FamilyId;
            }

            // Zero means no candidate parent was in the bracket set.
            if (parentBrokerOrderId <= 0)
            {
                continue;
            }
            // The result is clamped at zero, so a fully filled order is dropped; Quantity 10 and
            // Filled 4 give 6.
            var remaining = Math.Max(0m, order.Quantity - order.Filled);
            if (remaining <= 0)
            {
                continue;
            }
            // The role comes from the pending order when it is CU or CV. Otherwise, a Type equal
            // to Cv maps to CV and anything else maps to CU.
            var role = order.ClientId == configuration.TwsClientId && order.Id <= int.MaxValue && pendingOrders.TryGetValue((int)order.Id, out var openOrder)
                && (openOrder.Role == Resources.Messages.CU() || openOrder.Role == Resources.Messages.CV())
                ? openOrder.Role
                : (order.Type == Resources.Messages.Cv() ? Resources.Messages.CV() : Resources.Messages.CU());
            // A CU role reports Stop as its price and CV reports Limit. A blank OcaGroup becomes
            // null.
            result.Add(new(order.Id, parentBrokerOrderId, role, order.Type, role == Resources.Messages.CU() ? order.Stop : order.Limit, ToExactLong(remaining, 1000000000L), ToExactLong(order.Filled, 1000000000L), string.IsNullOrWhiteSpace(order.OcaGroup) ? null : order.OcaGroup));
        }
        // Sorting by OrderId gives a stable order regardless of dictionary enumeration.
        return result.OrderBy(order => order.OrderId).ToArray();
    }

    private Dictionary<long, long> SumUnfilledByFamily(long nativeConId, IReadOnlyCollection<long> brokerOrderIds)
    {
        var result = new Dictionary<long, long>();
        foreach (var brokerOrderId in brokerOrderIds)
        {
            // The hash set keeps an id counted once when it appears both in the link store and
            // among the pending orders.
            var lineage = new HashSet<long>(orderLinkStore.GetProtectionOrderIds(brokerOrderId));
            decimal quantityOnId = 0;
            foreach (var order in pendingOrders.Values)
            {
                if (order.Conid != nativeConId || order.FamilyId != brokerOrderId || (order.Role != Resources.Messages.CU() && order.Role != Resources.Messages.CV()))
                {
                    continue;
                }
                lineage.Add(order.Id);
            }

            foreach (var lineageId in lineage)
            {
                // Ids outside 1 to int.MaxValue are skipped because GetFilledAmount takes an int.
                if (lineageId <= 0 || lineageId > int.MaxValue)
                {
                    continue;
                }
                quantityOnId += GetFilledAmount((int)lineageId);
            }
            // Families whose total is zero are left out of the result.
            if (quantityOnId > 0)
            {
                result[brokerOrderId] = ToExactLong(quantityOnId, 1000000000L);
            }
        }
        return result;
    }
}
