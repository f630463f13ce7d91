using System;
using System.Collections.Generic;

namespace welvoro.model.com.financial.orders.managers
{
    /// <summary>
    /// Price levels of orders keyed by level number.
    /// </summary>
    public interface IOrdersAtLevelMap
    {
        // the map used to store orders at levels...
        IDictionary<Int64, IOrdersAtLevel> Map { get; }

        // returns the price level if a specific level...
        IOrdersAtLevel GetLevel(Int64 level);

        // puts a new order at atOrdersEntry level...
        IOrdersAtLevel PutLevel(Int64 level, IOrdersAtLevel oal);

        // remove an order...
        IOrdersAtLevel Remove(Int64 level);

        // if there are pending orders orders
        void UpdatePendingNewOrders(Int64 chg);

        // if there are pending cancels/replaces
        void UpdatePendingCxlOrReplace(Int64 chg);

        // returns boolean for has cancel or replace
        bool HasPendingCxlOrReplaceOrders();

        // clone the map...
        IDictionary<Int64, IOrdersAtLevel> Clone();
        
        // verify that what we say the total qty, pendign qty, etc., are
        // is what they really are.  Used to verify when DB loads happen...
        void RebuildLevelCnts();
	    
	    // returns true if this level is NOT eligible for receiving new exposure...
	    bool IsAddOrdersFrozenAtLevel(Int64 level, Int64 timestampNowMs);
    }
}
