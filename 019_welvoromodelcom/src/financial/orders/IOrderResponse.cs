/*
 * An IOrder with a read-only OrderID; it is the type passed to IOrderResponseProcessor.
 */
using System;

namespace welvoro.model.com.financial.orders
{
    public interface IOrderResponse : IOrder
    {
        String OrderID { get; }
    }
}
