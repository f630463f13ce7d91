/*
 * A market event with a read-only auction quantity and price that can be compared with other
 * AMMarketEvent values.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities.enums;

namespace welvoro.model.com.financial.marketdata.marketevent
{
    public interface IAuctionMarketEvent : AMMarketEvent, IComparable<AMMarketEvent>
    {
        Int64 Quantity { get; }
        Double Price { get; }
    }
}
