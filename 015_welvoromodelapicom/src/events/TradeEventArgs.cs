/*
 * Reports a trade's instrument, price, quantity and side with its timestamp. It derives straight
 * from TimestampedEventArgs rather than from InstrumentEventArgs, so it declares its own
 * Instrument field.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class TradeEventArgs : TimestampedEventArgs
    {
        public readonly IInstrument Instrument;
        public readonly double Price;
        public readonly long Quantity;
        public readonly SideEnum Side;
        public TradeEventArgs(long timestamp, IInstrument instrument, double price, long qty, SideEnum side) : base(timestamp)
        {
            Instrument = instrument;
            Price = price;
            Quantity = qty;
            Side = side;
        }

        /// <summary>
        /// Formats as timestamp, instrument id, side and "qty @ price". It is hidden with new, so
        /// only calls through this type use it, and a null Side prints as empty.
        /// </summary>
        public new string ToString()
        {
            return Timestamp.ToString() + "\t" + Instrument.UniqueId + "\t" + Side?.ToString() + "\t" + Quantity.ToString() + " @ " + Price.ToString();
        }
    }
}
