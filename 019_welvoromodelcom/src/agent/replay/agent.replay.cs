/*
 * Extends the agent with one replay logic per instrument. Its config, which is also an IAMConfig,
 * adds the name of the market to replay.
 */
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.replay.logic;
using System.Collections.Generic;

namespace welvoro.model.com.agent.replay
{

    public interface IReplayAgent : IAgent<api.com.config.IAgentConfig>
    {
        Dictionary<IInstrument, IReplayLogic> InstLogicMap { get; }
    }

    public interface IReplayAgentConfig : api.com.config.IAgentConfig, IAMConfig
    {
        string ReplayMarketName { get; }
    }
}
