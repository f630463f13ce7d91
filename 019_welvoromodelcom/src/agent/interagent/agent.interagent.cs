/*
 * Declares an inter-agent positions exchange. The request carries only the sending agent; the
 * reply carries the sender plus its positions keyed by fungible asset.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.com.financial.securities;
using System.Collections.Generic;


namespace welvoro.model.com.agent.interagent
{
    public interface IAgentPositionsRequest
    {
        IAgent<api.com.config.IAgentConfig> FromAgent { get; }
    }

    public interface IAgentPositionsResponse
    {
        IAgent<api.com.config.IAgentConfig> FromAgent { get; }
        IDictionary<IFungibleAsset, IPosition> Positions { get; }
    }
}
