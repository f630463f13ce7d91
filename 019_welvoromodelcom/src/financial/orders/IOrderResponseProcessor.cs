/*
 * A single callback taking an IOrderResponse; IOrder.Sender holds one of these.
 */
namespace welvoro.model.com.financial.orders
{
    public interface IOrderResponseProcessor
    {
        void ProcessOrderResponse(IOrderResponse orderResponse);
    }
}
