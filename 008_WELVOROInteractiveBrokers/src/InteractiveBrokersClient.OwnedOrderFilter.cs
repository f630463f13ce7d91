/*
 * Tests whether a broker order is accepted, on this submission's symbol and opposite its side, and
 * not treated as protective by the client's link store or order cache.
 */
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : IInteractiveBrokersClient, System.IDisposable, IInteractiveBrokersProtectedOrders,
        ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource,
        ILiveBrokerPositionProtectionCapabilities,
        ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource,
        ILiveBrokerNativeProtectionExecutionSource,
        ILiveBrokerExecutionFeeSource,
        ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
        ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
        ILiveBrokerProtectionResizePolicy,
        ILiveBrokerCapabilityGate
    {
        private sealed partial class ProtectedOrderSubmission
        {
            /// <summary>
            /// Any failing filter returns false at once, so only orders that pass every earlier
            /// filter reach the store and cache lookups.
            /// </summary>
            internal bool IsOwnedNonProtectiveOrder(ProtoOAOrder order)
            {
                var tradeData = order.TradeData;
                if (tradeData is null || tradeData.SymbolId != Conid)
                    return false;

                if (order.TradeData.TradeSide == Side)
                    return false;

                if (order.OrderStatus != ProtoOAOrderStatus.OrderStatusAccepted)
                    return false;

                // An order id that the link store maps to an entry as its close is excluded,
                // whatever the cache holds.
                if (Broker.orderLinkStore.TryGetEntryIdForClose(order.OrderId, out _))
                    return false;

                // A cached request decides by its protective flag: protective requests give false,
                // others give true.
                if (Broker.orderCache.TryGetValue(order.OrderId, out var request))
                    return !request.IsProtectiveOrder;

                // An order that is not in the cache and passed every filter counts as
                // non-protective.
                return true;
            }
        }
    }
}
