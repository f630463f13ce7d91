/*
 * Wraps a market order with its instrument and timestamp, for the order-complete and order-failed
 * events.
 */
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class MarketOrderEventArgs : InstrumentEventArgs
    {
        public readonly AMMarketOrder Order;
        public MarketOrderEventArgs(long timestamp, IInstrument instrument, AMMarketOrder order) : base(timestamp, instrument)
        {
            Order = order;
        }

        /// <summary>
        /// This hides object.ToString with new rather than overriding it. The tab-separated line of
        /// timestamp, instrument id, ordered quantity, filled quantity and average price appears
        /// only when called through this type.
        /// </summary>
        public new string ToString()
        {
            return Timestamp.ToString() + "\t" + Instrument.UniqueId + "\tOrderQty: " + Order.Amount.ToString() + "\tFilledQty: " +
            Order.FilledAmount.ToString() + "\tAvgPrice: " + Order.AvgPriceFilled.ToString();
        }
    }
}
