/*
 * A replace request that carries the new order terms (price, quantity, stop price, type, time in
 * force) along with the identifiers of the order it replaces.
 */
using System;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.agent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.com.financial.orders
{
    public interface IOrderReplace: IOrder, IOrderAction
    {
        new IInstrument Instrument { get; set; }
        ITrader Trader { get; set; }
        TimeInForceEnum TimeInForce { get; set; }
        SideEnum Side { get; set; }
        OrdTypeEnum OrdType { get; set; }
        new IOrderResponseProcessor Sender {get; set; }

        Int64 TransactTime { get; set; }

        string ClOrdID { get; set; }

        string OrderID { get; set; }

        string OrigClOrdID { get; set; }

        Double Price { get; set; }

        /// <summary>
        /// This adds a setter to IOrderAction's get-only OrderQty; PrevOrderQty sits beside it as a
        /// separate field.
        /// </summary>
        new Int64 OrderQty { get; set; }

        Int64 PrevOrderQty { get; set; }

        Double StopPx { get; set; }

        string ManualOrderIndicator { get; set; }

        string SelfMatchPreventionID { get; set; }


        string Currency { get; set; }

        String OriginatingAgent {get;set;}

    }
}
