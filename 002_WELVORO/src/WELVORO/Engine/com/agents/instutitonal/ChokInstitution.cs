/*
 * Sets up an institutional agent that builds an AccumDistPortfolio once the simulation starts. The
 * host sets Name, Manager and EventsHandler, and then calls init, which subscribes HandleStart to
 * OnStart and LogOnMarketOpen to OnMarketOpen. When OnStart fires, HandleStart reads an
 * institution_ExternalConfig, funds the account, and builds the portfolio with a Random taken from
 * AMRandom for the matching market. After that, the portfolio does the trading, and this class
 * only runs the base loggers at each market open.
 */
using System;
using welvoro.collections.containers;
using welvoro.collections.utils;
using welvoro.core.com.agent.valuation;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
namespace welvoro.engine.com.agents.instutitonal
{
    public class ChokInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private AccumDistPortfolio _portfolio;
        
        #endregion
        public ChokInstitution(String name)
        {
            this._name=name;
        }
        public String Name 
        {
            get { return _name; }
            set { _name = value; }
        }
        public AMAgentManager Manager 
        {
            get { return _manager; }
            set { _manager = value; }
        }
        
        /// <summary>
        /// EventsHandler must be assigned before this call, because it is dereferenced here.
        /// Manager must be assigned before OnStart fires. Any subscription error is written to the
        /// console and rethrown, so init never returns false.
        /// </summary>
        public bool init()
        {
            
            //some things for logging
            try
            {
                _eventsHandler.OnStart += new EventHandler<ConfigEventArgs>(this.HandleStart);
                _eventsHandler.OnMarketOpen += new EventHandler<InstrumentEventArgs>(LogOnMarketOpen);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return true;
        }

        public AMAgentEventsHandler EventsHandler 
        {
            get { return _eventsHandler; }
            set { _eventsHandler = value; }
        }

        public bool Initialized 
        {
            get { return _initialized; }
            set { _initialized = value; }
        }

        public void LogOnMarketOpen(object sender, InstrumentEventArgs e)
        {
            _manager.ProcessBaseLoggers(e.Timestamp);
        }
        
        public void HandleStart(object sender, ConfigEventArgs config)
        {
            // Any other config type throws. The tuple casts below change nothing, because the
            // fields already have these tuple types.
            if(config.Config is institution_ExternalConfig c)
            {
                var parameter = (ValueTuple<int,int>) c.ForecastRange;
                var execParameter = (ValueTuple<int,int>) c.ExecutionRange;
                var sizeParameter = (ValueTuple<double,double>) c.SizeRange;
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                
                // The algorithm pallets are fixed here rather than read from the config's ExeEnum:
                // PASSIVE globally and VWAP_PASSIVE for long/short.
                var globalAlgoPallet = new[] {ExecutionAlgoEnum.PASSIVE};
                var longShortPallet = new[] {ExecutionAlgoEnum.VWAP_PASSIVE};
                var defaultVol = c.DefaultVol;
                var entryThreshold = c.EntryThreshold;
                _portfolio = new AccumDistPortfolio(_manager, _eventsHandler, parameter,
                    execParameter, sizeParameter, globalAlgoPallet,longShortPallet,
                    entryThreshold,defaultVol);
                // The Random is attached after construction, so the portfolio must not draw random
                // numbers inside its constructor.
                this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                _portfolio.SetRandom(_random);
                
                
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }
}
