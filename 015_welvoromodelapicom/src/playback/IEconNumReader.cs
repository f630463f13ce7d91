/*
 * Reads economic-number market events. BurnUntilDate takes a date to advance to, and
 * GetFutureMarketEvents returns events bundled as one IFutureMarketEvents.
 */
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using System;
using System.Collections.Generic;

namespace welvoro.model.api.com.playback
{
    public interface IEconNumReader
    {
        List<AMMarketEvent> MarketEventList { get; }
        void BurnUntilDate(DateTime dt);
        IFutureMarketEvents GetFutureMarketEvents();
    }
}
