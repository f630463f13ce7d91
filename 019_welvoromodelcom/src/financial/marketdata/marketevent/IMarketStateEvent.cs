/*
 * A market event naming a MarketStateTypeEnum state and a group name, and comparable with other
 * AMMarketEvent values.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.financial.marketdata.marketevent.eums;

namespace welvoro.model.com.financial.marketdata.marketevent
{
    public interface IMarketStateEvent : AMMarketEvent, IComparable<AMMarketEvent>
    {
        MarketStateTypeEnum MarketStateType { get; }
        String MarketStateGroupName { get; }
    }
}
