using System;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.orders.enums;

namespace welvoro.model.com.financial.orders
{
    /// <summary>
    /// The fields every order message shares, used to match responses to their requests.
    /// </summary>
    public interface IOrder
    {
        string ClOrdID { get; set; }
        /// <summary>
        /// The ClOrdID of the earlier request that a cancel or replace points to.
        /// </summary>
        string OrigClOrdID { get; set; }

        // this was added to help int he book modeler
        IInstrument Instrument { get; set; }
        OrdStatusEnum OrdStatus { get; set; }

        // The order manager that manages this order.
        IOrderResponseProcessor Sender { get; set; }

        String OriginatingAgent { get; set; }
    }
}
