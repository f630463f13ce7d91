/*
 * Adds the instrument concerned to a timestamp. Market event, order, order book and time-and-sales
 * arguments all derive from it.
 */
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class InstrumentEventArgs : TimestampedEventArgs
    {
        public readonly IInstrument Instrument;
        public InstrumentEventArgs(long timestamp, IInstrument instrument) : base(timestamp)
        {
            Instrument = instrument;
        }
    }
}
