/*
 * Tracks the market orders placed through one order manager, keyed by ClOrdID, and counts the
 * cancels still awaiting a response. Each new order is wrapped, stored here and registered with
 * the order manager under the same id. Only that add step takes a lock, on the order manager.
 * Removal only touches this class's own dictionary.
 */
using System;
using System.Collections.Generic;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.orders;

namespace welvoro.core.com.financial.orders.managers
{
	/// <summary>
	/// Container for Market Order Wrapper
	/// </summary>
	[Serializable]
	public class MarketOrderManager : IMarketOrderManager
	{		                                                    
		/// <summary>
		/// Null after the parameterless constructor. AddNewMarketOrder locks on it, so it must be
		/// set before orders are added.
		/// </summary>
		IOrderManager								_om;
		int													_pendingCancels = 0;
		Dictionary<string, IMarketOrderWrapper>
		_marketOrders	= new Dictionary<string, IMarketOrderWrapper>();

		#region IMarketOrderManager interface members
		
		public MarketOrderManager(IOrderManager om)
		{
			_om = om;
		}

		public MarketOrderManager()
		{
		}

		public IOrderManager OrderManager
		{                  
			get {return _om;}
		}

		/// <summary>
		/// A repeated ClOrdID silently replaces the earlier wrapper here.
		/// </summary>
		public IMarketOrderWrapper	AddNewMarketOrder (IMarketOrder marketOrder)
		{
			lock (_om) // cater for responses received within activity thread of same market
			{
				IMarketOrderWrapper moWrapper = new MarketOrderWrapper(marketOrder);
				string clOrdId = ((IOrder)marketOrder.Order).ClOrdID;
				_marketOrders[clOrdId] = moWrapper;              
				_om.MarketOrderAdd (clOrdId, moWrapper);	
				return moWrapper;
			}
		}

		/// <summary>
		/// Returns null when the id is unknown. The order manager's registration is left untouched.
		/// </summary>
		public IMarketOrderWrapper	RemoveMarketOrder (string clOrdID)
		{
			IMarketOrderWrapper moWrapper;
			if (_marketOrders.TryGetValue (clOrdID, out moWrapper))
			{
			    _marketOrders.Remove(clOrdID);
			}
			return moWrapper;	
		}

		public IMarketOrderWrapper GetMarketOrder (string clOrdID)
		{
			_marketOrders.TryGetValue (clOrdID, out IMarketOrderWrapper moWrapper);
			return moWrapper;
		}

		public bool   IsEmpty ()
		{
			return _marketOrders.Count == 0;
		}                                                                          
                           
		/// <summary>
		/// A live view that reflects later adds and removes.
		/// </summary>
		public Dictionary<string, IMarketOrderWrapper>.ValueCollection	GetMarketOrders ()
		{
			return _marketOrders.Values;
		}	

		/// <summary>
		/// A new dictionary that holds the same wrapper instances.
		/// </summary>
		public Dictionary<string, IMarketOrderWrapper>	Clone ()
		{
			Dictionary<string, IMarketOrderWrapper> clone = new Dictionary<string, IMarketOrderWrapper>();
			foreach (KeyValuePair<string, IMarketOrderWrapper> kvp in _marketOrders)
			{
				clone.Add (kvp.Key, kvp.Value);
			}
			return clone;
		}	

		public bool		HasPendingCancels
		{
			get {return _pendingCancels > 0;}
		}                        

		/// <summary>
		/// chg is signed. HasPendingCancels stays true only while the running sum is positive.
		/// </summary>
		public void		UpdatePendingCancels (int chg)
		{
			_pendingCancels += chg;
		}

		#endregion
	}
}
