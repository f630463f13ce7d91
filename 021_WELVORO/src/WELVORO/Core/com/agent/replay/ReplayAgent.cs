/*
 * Gives each futures instrument of the configured replay market its own RandFIFO replay logic and
 * routes that instrument's order book, time-and-sales and market events to it. ProcessStart has to
 * run first. It stores the replay configuration, registers this agent with the active
 * TickReplayMarket and turns off automatic fill deduction from passive orders.
 * ProcessSecurityDefinition then builds and initialises the logic, stores it in the instrument map
 * and subscribes to market data. The routing methods look up the instrument in that map and ignore
 * instruments that have no entry.
 */
using welvoro.core.com.financial.marketdata;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.securities.enums;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.replay;
using welvoro.model.com.agent.replay.logic;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.securities;
using welvoro.model.com.market;
using welvoro.model.com.market.matching;
using System;
using System.Collections.Generic;
using welvoro.core.com.agent.replay.logic;
using welvoro.core.com.market.managers;
using welvoro.core.com.market.matching;
using welvoro.model.api.com.financial.marketdata.marketevent;

namespace welvoro.core.com.agent.replay
{
    public class ReplayAgent : Agent, IReplayAgent
    {
        /// <summary>
        /// One replay logic per subscribed instrument, filled only by ProcessSecurityDefinition.
        /// </summary>
        private Dictionary<IInstrument, IReplayLogic> _instLogicMap;
        private IReplayAgentConfig _config;

        public Dictionary<IInstrument, IReplayLogic> InstLogicMap => _instLogicMap;

        public ReplayAgent()
        {
            _instLogicMap = new Dictionary<IInstrument, IReplayLogic>();
        }

        protected override void ProcessSecurityDefinition(long timestamp, IInstrument sdm)
        {
            var inst = sdm as IInstrument;
            // Three conditions must all hold: the market name equals ReplayMarketName, the
            // instrument is a FUTURE, and its matching market ID matches the configured one.
            if (sdm.MarketName.Equals(_config.ReplayMarketName) &&
                inst.InstrumentType == InstrumentTypeEnum.FUTURE &&
                inst.MatchingMarketID == _config.MatchingMarketID)
            {
                try
                {
                    var logic = new RandFIFO();
                    logic.PassiveOrders = GetInstrumentInfo(inst).PassiveOrders;
                    var market = inst.Market as ITickReplayMarket;
                    // In fast mode the method returns before the logic is stored or a listener is
                    // registered, so the instrument's events are later dropped by the map lookups.
                    if (  market .MatchingEngineMarket.FastMode )
                        return;
                    // Market, seed and parameter string are assigned before init(), which runs
                    // once they are all set.
                    logic.ReplayMarket = market;
                    logic.RngSeed = market.getRNGSeed();
                    logic.Params = market.ParamString;
                    logic.init();
                    // The logic is stored before the listener is registered, so events that arrive
                    // right after registration find their logic.
                    _instLogicMap[inst] = logic;
                    MarketDataSubscription mdl = new MarketDataSubscription(this);
                    market.RegisterMarketDataEventListener(inst, mdl);
                }
                catch(Exception e )
                {
                    // Printed and then rethrown with the original stack trace.
                    Console.WriteLine(e);
                    throw;
                }
            }
        }

        protected override void ProcessBookChange(long timestamp, IInstrument instrument, IOrderBook book)
        {
            IReplayLogic replayLogic;
            if (_instLogicMap.TryGetValue(instrument, out replayLogic))
            {
                replayLogic.processBookChange(timestamp, instrument, book);
            }
        }

        protected override void ProcessPositionChange(long timestamp, IFungibleAsset symbol, IPosition erm)
        {
        }

        protected override void ProcessTrade(long timestamp, IInstrument instrument, IExecutionReport erm)
        {
           
        }

        protected override void ProcessMarketEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent)
        {
            IReplayLogic replayLogic;
            if (_instLogicMap.TryGetValue(instrument, out replayLogic))
            {
                replayLogic.processMarketEvent(timestamp, instrument, mEvent);
            }
        }

        protected override void ProcessAutoAck(IExecutionReport erm)
        {
        }

        protected override void ProcessTimeAndSales(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales)
        {
            IReplayLogic replayLogic;
            if (_instLogicMap.TryGetValue(instrument, out replayLogic))
            {
                replayLogic.processTimeAndSales(timestamp, instrument, timeAndSales);
            }
        }

        protected override void ProcessOrderReject(long timestamp, IExecutionReport erm)
        {
        }

        protected override void ProcessConfigurationChange(IAgentConfig newConfiguration)
        {
        }

        protected override void ProcessAlgoStateChange(AlgoStateEnum newAlgoState, AlgoStateEnum prevAlgoState)
        {
        }

        protected override void ProcessStart(long timestamp, IAgentConfig initialConfiguration)
        {
            // Any configuration that is not an IReplayAgentConfig makes start throw. The active
            // market is also cast to TickReplayMarket, and that cast throws InvalidCastException
            // for any other market type.
            if (initialConfiguration is IReplayAgentConfig replayConf)
            {
                _config = replayConf;
                var market = (TickReplayMarket) MarketConfigManager.Instance.GetActiveMarket(replayConf.ReplayMarketName);
                    market.ReplayAgent = this;
                AutoDeductFillsFromPassiveOrders = false;
            }
            else
                throw new Exception("Agent Start Failed Type Check");
        }

        protected override void ProcessStop()
        {
            // If the algo was never started, only the agent state goes back to Ready. A started
            // algo is moved to Stopped instead, and CurrentState is left unchanged.
            if (AlgoState != AlgoStateEnum.Started)
            {
              CurrentState = AgentStateEnum.Ready;
            }
            else
            {
                AlgoState = AlgoStateEnum.Stopped;
            }
        }
    }
}
