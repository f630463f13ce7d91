/*
 * Extends the time-in-force capability with an asynchronous order placement that takes a
 * time-in-force string and returns the resulting execution event.
 */
using System.Threading;
using System.Threading.Tasks;

using WELVORO.Core.LiveBroker;

namespace WELVORO.Alpaca
{
    public interface ILiveBrokerTimeInForceOrders : ILiveBrokerTimeInForceCapability
    {
        /// <summary>
        /// Limit and stop prices, label and comment default to null when omitted.
        /// </summary>
        Task<ProtoOAExecutionEvent> PlaceOrderWithTimeInForceAsync(
            long symbolId,
            ProtoOAOrderType orderType,
            ProtoOATradeSide side,
            long volume,
            string timeInForce,
            double? limitPrice = null,
            double? stopPrice = null,
            string label = null,
            string comment = null,
            CancellationToken cancellationToken = default);
    }
}
