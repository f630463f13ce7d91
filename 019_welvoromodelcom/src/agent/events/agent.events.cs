/*
 * Declares the event an agent receives. Its source market, timestamp, kind and instrument are
 * read-only, while the Msg payload and MarketID can be set.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.enums;
using welvoro.model.com.market;

using System;


namespace welvoro.model.com.agent.events
{
    public interface IAgentEvent
    {
        IMarket Source { get; }
        long Timestamp { get; }
        AgentEventTypeEnum EventType { get; }
        IInstrument Instrument { get; }
        Object Msg { get; set; }
        String MarketID { get; set; }

    }
}
