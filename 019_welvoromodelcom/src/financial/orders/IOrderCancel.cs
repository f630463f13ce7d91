/*
 * A cancel request that adds trader, side, price, identifiers and routing fields to IOrderAction,
 * and makes Instrument, OrderQty and Sender settable.
 */
using System;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.agent;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.orders
{
    public interface IOrderCancel: IOrder, IOrderAction
    {
        new IInstrument Instrument { get; set; }
        ITrader Trader { get; set; }
        SideEnum Side { get; set; }

        string ClOrdID { get; set; }
        string OrderID { get; set; }
        string OrigClOrdID { get; set; }
        Int64 TransactTime { get; set; }
        Double Price { get; set; }

        string ManualOrderIndicator { get; set; }

        string ManualOrderIndicatorTagNumber { get; set; }

        string OriginatorUserId { get; set; }

        string ClientID { get; set; }

        /// <summary>
        /// OrdStatus here is get-only and hides the settable IOrder member, so through an
        /// IOrderCancel reference it can only be set after a cast to IOrder.
        /// </summary>
        OrdStatusEnum OrdStatus { get; }

        string ExecBroker { get; set; }

        /// <summary>
        /// This adds a setter to the get-only OrderQty of IOrderAction.
        /// </summary>
        new Int64 OrderQty { get; set; }

        double AvgPx { get; set; }

        string Product { get; set; }

        new IOrderResponseProcessor Sender {get; set; }

        String OriginatingAgent {get;set;}

    }
}
