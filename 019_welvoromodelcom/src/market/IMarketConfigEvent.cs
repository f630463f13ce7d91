/*
 * Carries a market configuration together with whether it was added, modified or deleted.
 */
using welvoro.model.api.com.config.parent;
using welvoro.model.com.market.enums;

namespace welvoro.model.com.market
{



    public interface IMarketConfigEvent
    {

        IMarketConfig Source { get; set; }

        MarketConfigEventType EventType { get; set; }

    }




}
