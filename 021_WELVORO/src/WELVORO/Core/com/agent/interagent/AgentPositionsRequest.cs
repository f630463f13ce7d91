/*
 * Carries a request about agent positions that records only the agent it came from, which is fixed
 * at construction and exposed read-only.
 */
using welvoro.model.com.agent.interagent;
using welvoro.model.com.agent;
using welvoro.model.api.com.config;

namespace welvoro.core.com.agent.interagent;

public class AgentPositionsRequest : IAgentPositionsRequest
{
    private IAgent<IAgentConfig> _fromAgent;

    public AgentPositionsRequest(IAgent<IAgentConfig> fromAgent)
    {
        _fromAgent = fromAgent;
    }
    
    public IAgent<IAgentConfig> FromAgent
    {
        get => _fromAgent;
    }
}
