/*
 * Sets up an institutional agent whose trading is handled by a RandomSectorRotatePortfolio. After
 * Manager and EventsHandler are set, init subscribes HandleStart and LogOnMarketOpen. On start,
 * HandleStart takes an institution_ExternalConfig, funds the inventory, and draws a cadence from a
 * market-keyed Random. It then builds the portfolio with the config's ranges, pallet, entry
 * threshold and default volatility. Market opens only trigger the manager's base loggers.
 */
using System;
using welvoro.collections.utils;
using welvoro.core.com.agent.valuation;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;

namespace welvoro.engine.com.agents.instutitonal
{
    public class SectorRotateInstitution : AMAgent
    {
        #region Fields
        private String _name;
        private AMAgentManager _manager;
        private AMAgentEventsHandler _eventsHandler;

        private bool _initialized;

        private Random _random;

        private RandomSectorRotatePortfolio _portfolio;
        
        #endregion
        public SectorRotateInstitution(String name)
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

        
        /// <summary>
        /// The empty HandleStart_RandomObject below is not subscribed; only HandleStart and
        /// LogOnMarketOpen are attached here.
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

        public void HandleStart_RandomObject(object sender, ConfigEventArgs e)
        {
           
        }

        public void LogOnMarketOpen(object sender, InstrumentEventArgs e)
        {
            _manager.ProcessBaseLoggers(e.Timestamp);
        }
        
        public void HandleStart(object sender, ConfigEventArgs config)
        {
            // Shares institution_ExternalConfig with the long, long/short and Chok agents; any
            // other config type throws.
            if(config.Config is institution_ExternalConfig c)
            {
                var parameter = (ValueTuple<int,int>) c.ForecastRange;
                var execParameter = (ValueTuple<int,int>) c.ExecutionRange;
                var sizeParameter = (ValueTuple<double,double>) c.SizeRange;
                _manager.Inventory.InitializeAccount(c.InitialAgentCash);
                /*Since we trade on deltas all these trades are passive, some less passive than others*/
                var sizingPallet = c.ExeEnum;
                var defaultVol = c.DefaultVol;
                var entryThreshold = c.EntryThreshold;
                this._random = AMRandom.Instance.GetRandomForSim((int)c.MatchingMarketID);
                // Next(20) gives a cadence from 0 to 19, drawn from the same Random the portfolio
                // receives next.
                var cadence = _random.Next(20);
                _portfolio = new RandomSectorRotatePortfolio(_manager, _eventsHandler, parameter,execParameter,
                    sizeParameter,sizingPallet,entryThreshold,defaultVol,cadence);
                // SetRandom comes after construction, so the portfolio's constructor runs without
                // this Random.
                _portfolio.SetRandom(_random);
                
            }
            else
            {
                throw new Exception("Incorrect Configuration Type");
            }
        }
    }
}
