/*
 * Routes execution reports to the agent whose passive orders they fill. SendFills matches the
 * report's tick price against that agent's resting quantity in the market's book, splits the
 * shares between a cloned report and the original, and hands each part to SendErmToStrategy, which
 * may deduct them from the agent's own pool and queues an event for the agent. When no agent has
 * passive orders, reports are parked per instrument instead.
 */
using welvoro.core.com.agent.events;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.financial.marketdata.marketevent.eums;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.market;
using welvoro.model.com.utility;
using System;
using System.Collections.Generic;

namespace welvoro.core.com.market
{
    public class PassiveOrderFillsProcessor : IPassiveOrderFillsProcessor
    {
        private IMarket _market;

        /// <summary>
        /// Reports parked by EnqueueFill while no agent has passive orders, keyed by instrument;
        /// guarded by a lock on the dictionary itself.
        /// </summary>
        private Dictionary<IInstrument, List<IExecutionReport>> _queuedFillsByInstrument = new Dictionary<IInstrument, List<IExecutionReport>>();

        public PassiveOrderFillsProcessor(IMarket market)
        {
            _market = market;
        }

        public void SendFills(IExecutionReport erm)
        {

            lock (this)
            {
                // If no target makers
                if (_market.GetPassiveOrdersPerAgentMap().Count == 0)
                {
                    EnqueueFill(erm);
                    return;
                }

                // We have a target maker:
                IInstrument instrument = erm.Instrument;

                // Passive book levels are keyed by tick price, so the fill price must be converted
                // before lookup.
                long priceTicks = instrument.ConvertPriceToTicks(erm.Price);

                long remainderLastShares = erm.LastShares;
                SideEnum side = erm.Side;

                IInstrumentInfo instrumentInfo = _market.GetInstrumentInfo(instrument);
                
                // Get the on the wrong side agent. If one exists, but can't fill it, then give it the next chance.
                IAgent<IAgentConfig> onTheWrongSideAgent = null;
                // Here both fallback candidates can only be the originating agent, so any
                // remainder goes back to it.
                IAgent<IAgentConfig> firstChanceAgent = null;

                // if there is a target maker with this originator name.
                IAgent<IAgentConfig> agent = _market.NameToAgentMap[erm.OriginatingAgent];
                AMPassiveOrders passiveOrders = instrumentInfo.PassiveOrdersByAgent(erm.OriginatingAgent);
                firstChanceAgent = agent;

                lock (passiveOrders)
                {
                    // A buy fill is matched against the agent's bids, a sell fill against its
                    // asks.
                    C5.TreeDictionary<long, long> bookSide = (side == SideEnum.BUY) ? passiveOrders.Bids : passiveOrders.Asks;
                    long myPoints;
                    if (bookSide.Find(priceTicks, out myPoints))
                    {
                        IExecutionReport newErm = erm.Clone();
                        String origAgent = agent.Name;
                        erm.ExecAgent = origAgent;

                        // Example: 500 shares filled at a level holding 300 sends 300 on the
                        // clone, removes the level and leaves 200; a level holding 800 instead
                        // gets all 500 and keeps 300.
                        if (remainderLastShares >= myPoints)
                        {
                            SendErmToStrategy(instrument, myPoints, agent, newErm, priceTicks, true);
                            bookSide.Remove(priceTicks);
                            remainderLastShares -= myPoints;
                        }
                        else
                        {
                            SendErmToStrategy(instrument, remainderLastShares, agent, newErm, priceTicks, true);
                            bookSide[priceTicks] = myPoints - remainderLastShares;
                            remainderLastShares = 0;
                        }

                    }
                    else if (bookSide.IsEmpty == false)
                    {
                        // No resting quantity at this price while the side holds other levels; the
                        // agent is still recorded to receive the remainder.
                        onTheWrongSideAgent = agent;
                    }
                }

                // Unmatched shares, all of them when no level matched, go out on the original
                // report with LastShares overwritten.
                if (remainderLastShares != 0)
                {
                    IAgent<IAgentConfig> finalAgent = null;
                    if (onTheWrongSideAgent != null)
                    {
                        finalAgent = onTheWrongSideAgent;
                    }
                    else if (firstChanceAgent != null)
                    {
                        finalAgent = firstChanceAgent;
                    }

                    if (finalAgent != null)
                    {
                        SendErmToStrategy(instrument, remainderLastShares, finalAgent, erm, priceTicks, true);
                    }
                    else
                    {
                        // Marks a remainder that no agent could take.
                        erm.ExecAgent = "UNABLE";
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Stamps the report with the share count and receiving agent, optionally deducts the
        /// shares from the agent's passive pool, then queues the report as an agent event timed by
        /// the market clock.
        /// </summary>
        public void SendErmToStrategy(IInstrument instrument, long lastShares, IAgent<IAgentConfig> agent, IExecutionReport newErm, long priceTicks, bool allowAutoDeductFillsFromTargetOrders)
        {
            newErm.LastShares = lastShares;
            newErm.ExecAgent = agent.Name;

            // By default, we adjust the agents passive order pool to account for the fills it receives.
            if (allowAutoDeductFillsFromTargetOrders && agent.AutoDeductFillsFromPassiveOrders)
            {
                // By default we update the expected target orders for this instrument.
                // This is so we know to disregard future target view changes for this amount of refresh.
                AMPassiveOrders passiveOrders = agent.GetInstrumentInfo(instrument).PassiveOrders;
                // If this pool is the one SendFills already locked, the re-entrant monitor lets
                // the same thread take it again.
                lock (passiveOrders)
                {
                    // Buy fills reduce the bid at the fill's tick price, sell fills the ask.
                    if (newErm.Side == SideEnum.BUY)
                    {
                        passiveOrders.SubtractFromBid(priceTicks, lastShares);
                    }
                    else
                    {
                        passiveOrders.SubtractFromAsk(priceTicks, lastShares);
                    }
                }
            }

            IAgentEvent agentEvent = new AgentEvent(_market, _market.GetClock().GetNanoTime(), AgentEventTypeEnum.NEW_EXECUTION_REPORT_MESSAGE, instrument, newErm);
            _market.EnqueueAgentEvent(agent, agentEvent);
        }

        private void EnqueueFill(IExecutionReport erm)
        {
            lock (_queuedFillsByInstrument)
                GetQueuedFillsForInstrument(erm.Instrument).Add(erm);
        }


        /// <summary>
        /// Creates the instrument's list on first use; callers must hold the dictionary lock since
        /// Dictionary is not thread-safe.
        /// </summary>
        private List<IExecutionReport> GetQueuedFillsForInstrument(IInstrument instrument)
        {
            List<IExecutionReport> list;
            if (!_queuedFillsByInstrument.TryGetValue(instrument, out list))
            {
                list = new List<IExecutionReport>();
                _queuedFillsByInstrument.Add(instrument, list);
            }

            return list;
        }
    }
}
