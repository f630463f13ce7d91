/*
 * Ties a market order to the order-wrapper machinery by wrapping its inner Order, with null as the
 * second base argument. It cancels by handing itself to the market of that order's instrument.
 */
using System;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.market;

namespace welvoro.core.com.financial.orders.managers
{
	[Serializable]
	public class MarketOrderWrapper : OrderWrapper, IMarketOrderWrapper
	{   
		IMarketOrder					_marketOrder;
        public MarketOrderWrapper(IMarketOrder marketOrder) : base(marketOrder.Order, null)
        {
            _marketOrder = marketOrder;
        }

        public IMarketOrder	MarketOrder  { get { return _marketOrder; } }

		/// <summary>
		/// The cast throws InvalidCastException if the instrument's Market is not an IMarket.
		/// </summary>
		public void				CancelMarketOrder () 
		{
			((IMarket)_marketOrder.Order.Instrument.Market).CancelMarketOrder(this);             
		}	
	}
}
