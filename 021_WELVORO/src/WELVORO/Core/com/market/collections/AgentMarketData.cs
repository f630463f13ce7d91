/*
 * Pairs one timestamped instrument datum with the agent it belongs to, so the two travel together.
 * ToString prints the agent's name, then the data, then the runtime type name.
 */
using welvoro.collections.wrappers;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.api.com.config;

namespace welvoro.core.com.market.collections
{
    public class AgentMarketData 
    {
        public TimestampedData<IInstrument> _td;
        public IAgent<IAgentConfig> _agent;

        public AgentMarketData(TimestampedData<IInstrument> td, IAgent<IAgentConfig> agent)
        {
            _td = td;
            _agent = agent;
        }

        public string ToString()
        {
            return _agent.Name + " " + _td + " " + GetType();
        }
    }
}
