/*
 * An IOrderWrapper that also exposes its IMarketOrder and can cancel it.
 */
using System;

namespace welvoro.model.com.financial.orders.managers
{
    public interface IMarketOrderWrapper: IOrderWrapper
    {
        IMarketOrder MarketOrder { get; }
        
        String ToString();
        void CancelMarketOrder();
    }
}
