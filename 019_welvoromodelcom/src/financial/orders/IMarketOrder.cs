/*
 * Extends AMMarketOrder by pairing a new-order request with its source agent.
 */
using welvoro.model.api.com.financial.orders;
using welvoro.model.com.agent;
using welvoro.model.api.com.config;

namespace welvoro.model.com.financial.orders
{
    public interface IMarketOrder : AMMarketOrder
    {
        IAgent<IAgentConfig> Source {get;}
        INewOrderSingle Order { get; }

    }

}
