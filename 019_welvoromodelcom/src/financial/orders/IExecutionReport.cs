/*
 * An execution report combines an order response with the full order state: side, quantities,
 * prices, status, exec type and the instrument fields copied as strings. Reports can be compared
 * with each other and cloned. ExecutionReport objects are carried by IVirtualOrderSingle and
 * handled by the Process methods of IOrderManager.
 */
using System;
using welvoro.model.com.agent;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.api.com.financial.securities;

namespace welvoro.model.com.financial.orders
{
    public interface IExecutionReport : IOrderResponse, IOrder, IComparable<IExecutionReport>
    {
        /// <summary>
        /// Sender, Instrument and OrdStatus are redeclared with new; a single public property of
        /// each name and type implements both this member and the IOrder one.
        /// </summary>
        new IOrderResponseProcessor Sender { get; set; }
        new IInstrument Instrument { get; set; }
        ITrader Trader { get; set; }
        ExecTransTypeEnum ExecTransType { get; set; }
        new OrdStatusEnum OrdStatus { get; set; }
        ExecTypeEnum ExecType { get; set; }
        SideEnum Side { get; set; }
        /// <summary>
        /// This adds a setter to the get-only OrderID in IOrderResponse.
        /// </summary>
        String OrderID { get; set; }
        Int64 OrderQty { get; set; }
        OrdTypeEnum OrdType { get; set; }
        Double Price { get; set; }
        Int64 LastShares { get; set; }
        Double LastPx { get; set; }
        Double StopPx { get; set; }
        Int64 LeavesQty { get; set; }
        Int64 CumQty { get; set; }
        Double AvgPx { get; set; }
        TimeInForceEnum TimeInForce { get; set; }
        OrdRejReasonEnum OrdRejReason { get; set; }
        MatchingTypeEnum MatchingType { get; set; }
        String ExecAgent { get; set; }
        String ExecID { get; set; }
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

        /// <summary>
        /// This is a plain int counter, set from outside.
        /// </summary>
        int CancelRejectCount { get; set; }

        String ManualOrderIndicator { get; set; }
        String SelfMatchPreventionID { get; set; }

        String OriginatingAgent { get; set; }

        /// <summary>
        /// The clone comes back typed as IExecutionReport, so callers need no cast.
        /// </summary>
        IExecutionReport Clone();
    }
}
