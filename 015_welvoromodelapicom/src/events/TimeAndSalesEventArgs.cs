/*
 * Wraps one time-and-sales print with its instrument and timestamp.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class TimeAndSalesEventArgs : InstrumentEventArgs
    {
        public readonly AMTimeAndSales TimeAndSales;
        public TimeAndSalesEventArgs(long timestamp, IInstrument instrument, AMTimeAndSales timeAndSales) : base(timestamp, instrument)
        {
            TimeAndSales = timeAndSales;
        }

        /// <summary>
        /// Hidden with new rather than overridden, so formatting through object ignores it. Side
        /// uses ?., so a null side prints as empty, but a null TimeAndSales still throws.
        /// </summary>
        public new string ToString()
        {
            return Timestamp.ToString() + "\t" + Instrument.UniqueId + "\tSide: " + TimeAndSales.Side?.ToString() + "\tFilledQty: " +
            TimeAndSales.Size.ToString() + "\tPrice: " + TimeAndSales.Price.ToString();
        }
    }
}
