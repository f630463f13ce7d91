/*
 * The shared base of order requests: a timestamp plus quantity and instrument, both read-only.
 */
using System;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.com.financial.orders
{
    public interface IOrderAction : IOrder
    {
        Int64 TransactTime { get; set; }

        Int64 OrderQty { get; }

        new IInstrument Instrument { get; }
    }
}
