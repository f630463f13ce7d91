/*
 * A cancel reject is both an order response and an order, with a reject reason, the request it
 * answers and the usual order identifiers, and it can clone itself.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders.enums;

namespace welvoro.model.com.financial.orders
{
    public interface ICancelReject: IOrderResponse, IOrder
    {
        new IInstrument Instrument { get; set; }

        new OrdStatusEnum OrdStatus { get; set; }

        new IOrderResponseProcessor Sender { get; set; }

        CxlRejReasonEnum CxlRejReason { get; set; }

        CxlRejResponseToEnum CxlRejResponseTo { get; set; }

        long TransactTime { get; set; }

        string ClOrdID { get; set; }

        string OrigClOrdID { get; set; }

        /// <summary>
        /// This adds a setter to the get-only OrderID declared in IOrderResponse.
        /// </summary>
        string OrderID { get; set; }

        string SecondaryOrderID { get; set; }

        string Account { get; set; }

        string Text { get; set; }

        string ExecID { get; set; }

        string ManualOrderIndicator { get; set; }

        string SelfMatchingPreventionId { get; set; }

        string OriginatingAgent { get; set; }

        ICancelReject Clone();
    }
}
