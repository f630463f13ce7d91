using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.com.financial.orders.managers
{
    /// <summary>
    /// Tracks one instrument's orders, grouped into buy and sell price levels, and applies
    /// execution reports to them.
    /// </summary>
    public interface IOrderManager
    {
        // the market order manager responsible for order entry for this manager
        IMarketOrderManager MarketOrderManager { get; }

        // map of buy orders at levels
        IOrdersAtLevelMap BuyLevelOrdersMap { get; }

        // map of sell orders at levels
        IOrdersAtLevelMap SellLevelOrdersMap { get; }

        // get the O@L map for a specified side
        IOrdersAtLevelMap GetLevelOrdersMap(SideEnum side);
        
        // are there any pending asks
        bool HasPendingAsks { get; }

        // are there any pending Bids
        bool HasPendingBids { get; }

        // is there any pending order at all
        bool HasPendingOrders { get; }

        // add a new order
        void AddOrder(INewOrderSingle nos);

        // cancel order
        void CancelOrder(IOrderWrapper ow, IOrderCancel oc);

        // replace order
        void ReplaceOrder(IOrderWrapper ow, IOrderReplace or);

        // forcibly remove an order from the order manager
        void ForceRemove(IOrderWrapper order);

        // Get orders
        System.Collections.Generic.Dictionary<string, IOrderWrapper>.ValueCollection GetOrders();

        // Get a specific order via orderid
        IOrderWrapper GetOrder(String orderId);

        // invalid states a fatal error occurred...
        // the system cannot recover.  Shutdown.
        void HandleFatalError(String msg);

        // add a market ordre
        void MarketOrderAdd(String clOrdId, IMarketOrderWrapper aow);

        // return a list of orders that are staler then staleness cutoff...
        System.Collections.Generic.List<IOrderWrapper> GetStalePendingOrders(long stalenessCutoffTimestampMs);
        /// <summary>
        /// Sets the instrument this manager works on.
        /// </summary>
        void InjectInstrumentInstance(IInstrument instrument);

        // reset pending states for pending orders to whatever state they should be in
        // after a crash, etc., etc...
        void ResetPendingStates();

        // get the total qty outstanding for a specified side...
        long GetOutstandingSidedTotalOrderQty(SideEnum side);

        // get the instrument associated with this order mgr
        IInstrument Instrument { get; }

        // ExecReport process methods.
        // cancels the order for the request id and reorders the book...
        void ProcessCancel(IExecutionReport er);

        // processes an execution report for a reject, which can be reject, reject-cancel, etc...
        IOrderWrapper ProcessCancelReject(ICancelReject cr);

        // process an execution report of type fill...  
        void ProcessFill(IExecutionReport er);

        // process an execution report of type new
        void ProcessNew(IExecutionReport er);

        // process an execution report of type new-order-reject
        void ProcessNewOrderReject(IExecutionReport er);

        // process an execution report of type replace...
        IExecutionReport ProcessReplace(IExecutionReport er);

    }
}
