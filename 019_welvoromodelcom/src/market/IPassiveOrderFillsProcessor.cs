using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.com.financial.orders;

namespace welvoro.model.com.market
{
    /// <summary>
    /// Routes fills on resting passive orders to the agents that placed them.
    /// </summary>
    public interface IPassiveOrderFillsProcessor
    {
        void SendFills(IExecutionReport erm);

        void SendErmToStrategy(IInstrument instrument, long lastShares, IAgent<IAgentConfig> agent, IExecutionReport newErm, long priceTicks, bool allowAutoDeductFillsFromTargetOrders);
    }
}
