/*
 * Declares throttling: a throttle maps a send timestamp to a long, and the manager says yes or no
 * to new orders and cancel-replaces.
 */
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.securities;

namespace welvoro.model.com.market.throttles
{

    public interface IThrottle
    {
        long Send(long timestamp);

    }




    public interface IOrderMessageThrottleManager
    {

        void Shutdown();

        bool TrySendNewOrder(long timeNowMs, IInstrumentInfo inst);
        bool TrySendNewOrder(long timeNowMs, INewOrderSingle nos);

        bool TryCancelReplaceOrder(long timeNowMs, IOrderAction action);
    }
}
