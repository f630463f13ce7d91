/*
 * A new order single that also tracks its fill state, its latest execution report and its cancel
 * reject, and accepts replace, cancel and fill calls.
 */
using System;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.model.com.financial.orders
{
    public interface IVirtualOrderSingle : INewOrderSingle, IOrder, IOrderAction
    {
        Int64 CumFilledQty { get; set; }

        Int64 LeavesQty { get; }

        IExecutionReport ExecutionReport { get; set; }

        ICancelReject CancelReject { get; set; }

        Int64 EstimatedPIQforFastME { get; set; }

        Boolean IsLive();

        void SetOrderID(String orderId);

        /// <summary>
        /// Replace and Cancel return a Boolean; SetCancelReject has one overload for each of these
        /// two request types.
        /// </summary>
        Boolean Replace(IOrderReplace or);

        Boolean Cancel(IOrderCancel oc);

        void AddFill(double price, long qty);

        Object GetExecutionReport();

        void SetCancelReject(IOrderCancel oc);

        void SetCancelReject(IOrderReplace or);

        String GetOrderID();
    }
}
