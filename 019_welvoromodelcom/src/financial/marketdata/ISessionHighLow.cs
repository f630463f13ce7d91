/*
 * Holds one session price extreme, a Double price tagged as High or Low.
 */
using System;
using welvoro.model.com.financial.marketdata.enums;

namespace welvoro.model.com.financial.marketdata
{
    public interface ISessionHighLow
    {
        HighLowType Type { get; set; }

        Double Price { get; set; }
    }
}
