using System;
using System.Collections.Generic;
using welvoro.model.com.financial.orders;

namespace welvoro.model.com.financial.orders.managers
{
    /// <summary>
    /// Tracks market orders by ClOrdID for one order manager.
    /// </summary>
    public interface IMarketOrderManager
    {
        IOrderManager OrderManager { get; }

        // adds a new order to the order manager.  
        IMarketOrderWrapper AddNewMarketOrder(IMarketOrder marketOrder);

        // removes an order via clOrdID
        IMarketOrderWrapper RemoveMarketOrder(String clOrdID);

        // gets an order via clOrdID
        IMarketOrderWrapper GetMarketOrder(String clOrdID);

        // is the order manager empty?
        Boolean IsEmpty();

        // Get orders
        Dictionary<string, IMarketOrderWrapper>.ValueCollection GetMarketOrders();

        // make a copy of the order mgr.
        Dictionary<string, IMarketOrderWrapper> Clone();

        // are there pending cancels?
        bool HasPendingCancels { get; }

        // update pending cnacel order count...
        void UpdatePendingCancels(int chg);
    }
}
