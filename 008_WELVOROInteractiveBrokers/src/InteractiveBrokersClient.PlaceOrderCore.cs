/*
 * Places an order while holding a request gate, converting the optional double prices to decimals
 * and forwarding every argument to an overload that takes decimal prices plus one extra trailing
 * argument passed as null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers
{
    public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
    {
        private async Task<long> PlaceOrderAsync(PositionSnapshot symbol, ProtoOATradeSide tradeSide, long volume, string comment, double? price = null, double? stopPrice = null, string clientOrderId = null, string label = null, CancellationToken cancellationToken = default, string ctidTraderAccountId = null, bool requireCredentialMatch = false, bool isFill = false, Action reconcileGate = null)
        {
            // The wait sits before the try, so a cancelled wait throws without reaching the
            // finally and never releases a slot it did not take.
            await RequestGate.WaitAsync(cancellationToken);
            try
            {
                // A null price or stop price stays null after the cast. A NaN, infinite or
                // out-of-range double throws OverflowException here, and the finally still
                // releases the gate.
                return await PlaceOrderAsync(symbol, tradeSide, volume, comment, (decimal?)price, (decimal?)stopPrice, clientOrderId, label, cancellationToken, ctidTraderAccountId, requireCredentialMatch, isFill, reconcileGate, null);
            }
            finally
            {
                RequestGate.Release();
            }
        }
    }
}
