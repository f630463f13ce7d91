using System;
using System.Collections.Generic;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.agent.events;

namespace welvoro.model.com.financial.securities
{
    /// <summary>
    /// Everything held for one instrument: book, position, order managers and passive orders.
    /// </summary>
    public interface IInstrumentInfo
    {
        IInstrument Instrument { get; set; }
        IOrderBook OrderBook { get; set; }
        IPosition Position { get; set; }

        /// <summary>
        /// The order managers, keyed by string.
        /// </summary>
        Dictionary<String, IOrderManager> OrderManagers { get; }

        AMPassiveOrders PassiveOrders { get; }

        double LastPL { get; }      // instrument's last pl computation PL = rpl+upl

        // this does not fit properly with the model, so as a short term solution
        // we are puting it here....
        void AddTSEvent(IAgentEvent tsEvent);
        IAgentEvent LastTSEvent { get; }

        /// <summary>
        /// The time the book last changed.
        /// </summary>
        long BookLastChangeTime { get; set; }

        IAgentEvent LastBookChangeEvent { get; set; }

        void ClearPassiveOrders();

        /// <summary>
        /// Clears only the passive orders of the named agent.
        /// </summary>
        void ClearPassiveOrders(String agent);


        AMPassiveOrders PassiveOrdersByAgent(string agent);

        void SetPassiveOrdersByAgent(string agent, AMPassiveOrders po);

        IOrderManager OrderManagerByAgent(string agent);
    }
}
