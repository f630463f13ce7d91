/*
 * Common shape of market events: instrument, event type and a millisecond timestamp. IComparable
 * lets event lists be sorted, with the ordering defined by each implementer.
 */
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.securities;
using System;


namespace welvoro.model.api.com.financial.marketdata
{
    public interface AMMarketEvent : IComparable<AMMarketEvent>
    {
        IInstrument Instrument { get; }
        MarketEventType MarketEventType { get; }

        /// <summary>
        /// UNIX Timestamp in milliseconds
        /// </summary>
        long Timestamp { get; }

    }
}
