/*
 * A market event that bundles a list of other market events and can merge another such bundle.
 */
using System.Collections.Generic;

namespace welvoro.model.api.com.financial.marketdata.marketevent
{
    public interface IFutureMarketEvents : AMMarketEvent
    {
        List<AMMarketEvent> MarketEvents { get; }
        void MergeFutureMarketEvents(IFutureMarketEvents fme);
    }
}
