using System.Collections.Generic;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.interagent;
using welvoro.model.com.financial.securities;
using welvoro.model.com.agent;

namespace welvoro.core.com.agent.interagent
{
    /// <summary>
    /// A simple class to wrap positions into a response, added the originating agent to the list of positions
    /// </summary>
    public class AgentPositionsResponse : IAgentPositionsResponse
    {
        private IAgent<IAgentConfig> _fromAgent;
        private IDictionary<IFungibleAsset, IPosition> _positions;

        /// <summary>
        /// The dictionary is kept as passed in, so later changes made through the caller's
        /// reference show up in Positions.
        /// </summary>
        public AgentPositionsResponse(IAgent<IAgentConfig> fromAgent, 
            IDictionary<IFungibleAsset, IPosition> positions)
        {
            _fromAgent = fromAgent;
            _positions = positions;
        }

        /// <summary>
        /// The agent the positions came from, which lets the receiver tell apart the responses of
        /// several agents.
        /// </summary>
        public IAgent<IAgentConfig> FromAgent => _fromAgent;
        public IDictionary<IFungibleAsset, IPosition> Positions => _positions;
    }
}
