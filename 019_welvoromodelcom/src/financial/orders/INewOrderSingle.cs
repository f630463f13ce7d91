#region

using System;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.agent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

#endregion

namespace welvoro.model.com.financial.orders
{
    /// <summary>
    /// A new order request, which also serves as the base of a virtual order.
    /// </summary>
    public interface INewOrderSingle : IOrder, IOrderAction
    {
        IOrderResponseProcessor Sender { get; set; }
        new IInstrument Instrument { get; set; }
        ITrader Trader { get; set; }
        SideEnum Side { get; set; }
        OrdTypeEnum OrdType { get; set; }

        String OrderID { get; set; }
        new Int64 OrderQty { get; set; }
        /// <summary>
        /// The least quantity that may be filled.
        /// </summary>
        Int64 MinQty { get; set; }
        Double Price { get; set; }
        Double StopPx { get; set; }
        /// <summary>
        /// The price expressed as a whole number of ticks.
        /// </summary>
        Int64 PriceTicks { get; set; }

        TimeInForceEnum TimeInForce { get; set; }
        MatchingTypeEnum MatchingType { get; set; }
        String ExecStrategy { get; set; }

        // you should not have to use either the ClOrdID or the ExecID as both
        // are assigned by the system.  Mostly used to pass a ClOrdID to 
        // a cancel or replace message
        String ExecId { get; set; }
        Int64 TransactTime { get; set; }
        String Text { get; set; }

        // instrument info
        // placeholders reflecting settings from the instrument
        String Symbol { get; set; }
        String SecurityType { get; set; }
        String SecurityExchange { get; set; }
        String MaturityMonthYear { get; set; }
        String MaturityDay { get; set; }
        String PutOrCall { get; set; }
        String StrikePrice { get; set; }
        String OptAttribute { get; set; }
        String SecurityId { get; set; }
        String SecurityDesc { get; set; }
        String SecurityAltId { get; set; }
        String LegSide { get; set; }
        String RatioQty { get; set; }

        // used by replace to make promoting proper...
        int CancelRejectCount { get; set; }

        String ManualOrderIndicator { get; set; }

        String SelfMatchPreventionId { get; set; }

        /// <summary>
        /// Sets the quantity through a method because IOrderAction shows OrderQty as read-only.
        /// </summary>
        void SetOrderQty(Int64 qty);

        /// <summary>
        /// Assigns the client order id.
        /// </summary>
        void SetClOrdID(String clOrdID);

        String OriginatingAgent { get; set; }

    }
}
