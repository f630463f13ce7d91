using System;

namespace welvoro.model.com.financial.orders.managers
{
    /// <summary>
    /// The life stages of an order: pending, then alive, then dead.
    /// </summary>
    public enum OrderStateEnum
    {
        // live
        Alive,
        // ackd, but not in the book yet...
        Pending,
        // the final state...
        Dead,
        ALIVE = Alive,
        LIVE = Alive,
        PENDING = Pending,
        DEAD = Dead
    }

    /// <summary>
    /// The state kept for one order, linked to its neighbours in a doubly linked list.
    /// </summary>
    public interface IOrderWrapper
    {
        // the original order request
        INewOrderSingle NewOrderSingle { get; }

        // the last execution report received for this order wrapper.
        IExecutionReport ExecutionReport { get; }

        // the order/level entry that this order is at...
        IOrdersAtLevel OrdersAtLevel { get; }

        // a pending request...
        IOrderAction PendingOrderAction { get; }

        /// <summary>
        /// How far the quantity will change once the pending request is confirmed.
        /// </summary>
        Int64 PendingQtyChg { get; }

        // current qty.  Set from the order action request...
        Int64 Quantity { get; }

        OrderStateEnum OrderState { get; }

        /// <summary>
        /// Previous and next order in the level's doubly linked list; null at either end.
        /// </summary>
        IOrderWrapper DLL_prev { get; set; }
        IOrderWrapper DLL_next { get; set; }

        bool isPending();

        // Should not use the cruft below...
        void setAlive();
        void setDead();
        /// <summary>
        /// Stores the report and marks the order dead when isDead is true.
        /// </summary>
        IExecutionReport setERM(IExecutionReport er, bool isDead);
        void setPending(INewOrderSingle nos);
        void setPending(IOrderCancel oc);
        void setPending(IOrderReplace or);
    }
}
