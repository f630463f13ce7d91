/*
 * Pairs a market event with the instrument and timestamp it is delivered for, for OnMarketEvent.
 * The event also carries its own Instrument and Timestamp.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.api.com.events
{
    public class MarketEventArgs : InstrumentEventArgs
    {
        public readonly AMMarketEvent MarketEvent;
        public MarketEventArgs(long timestamp, IInstrument instrument, AMMarketEvent marketEvent) : base(timestamp, instrument)
        {
            MarketEvent = marketEvent;
        }
    }
}
