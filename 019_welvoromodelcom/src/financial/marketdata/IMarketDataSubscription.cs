/*
 * Ties one agent subscriber to two flags, GetBook and GetXBook, which select the book views it
 * subscribes to.
 */
using System;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.com.agent;

namespace welvoro.model.com.financial.marketdata
{
    public interface IMarketDataSubscription
    {
        IAgent<welvoro.model.api.com.config.IAgentConfig> Subscriber { get; set; }
        Boolean GetXBook { get; set; }
        Boolean GetBook { get; set; }
    }
}
