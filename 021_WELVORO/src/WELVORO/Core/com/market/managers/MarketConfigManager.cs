/*
 * Keeps one process-wide registry of market configurations and of the market objects built from
 * them, both keyed by market name. Creating a market stores its config and a new matching-engine
 * or tick-replay market. The matching Init call for that name then checks that the stored config
 * is the right kind and hands it to the market's own Init. Simulation start, status queries and
 * shutdown look the market up by the same name, so calls go create, then init, then start. Most
 * lookups throw on an unknown name; GetActiveMarket returns null instead.
 */
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.com.agent.managers;
using welvoro.model.com.io;
using welvoro.model.com.market;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using welvoro.model.com.engine;
using welvoro.core.com.market.matching;
using welvoro.model.api.com.market;
using welvoro.collections.time;
using welvoro.model.api.com.playback;
using welvoro.model.com.market.managers;
using welvoro.model.com.market.matching;

namespace welvoro.core.com.market.managers
{
    public class MarketConfigManager : IMarketConfigManager
    {
        /// <summary>
        /// Built on first access through the Lazy below, so every caller shares one instance.
        /// </summary>
        public static MarketConfigManager Instance { get { return _instance.Value; } }
        
        private IAgentConfigManager _agentConfigManager;
        private IHighFrequencyEventProcessor _highFrequencyEventProcessor;
        private IEngine _engine;
  
        /// <summary>
        /// Configs by name; this class only adds entries here, so a name stays taken after its
        /// market is stopped.
        /// </summary>
        private Dictionary<string,IMarketConfig> _configMap = new Dictionary<string, IMarketConfig>();
        /// <summary>
        /// Live markets by name; StopMarket removes entries from here but not from the config map.
        /// </summary>
        private ConcurrentDictionary<string, IMarket> _marketMap = new ConcurrentDictionary<string, IMarket>();
  
        private MarketConfigManager()
        {
        }

        public IAgentConfigManager AgentConfigManager { get => _agentConfigManager; set => _agentConfigManager = value; }
        public IHighFrequencyEventProcessor HighFrequencyEventProcessor { get => _highFrequencyEventProcessor; set => _highFrequencyEventProcessor = value; }
        public IEngine Engine { get => _engine; set => _engine = value; }

        public void Init()
        {
        }

        public bool CreateMatchingEngineMarket
        (
            IMarketEngineConfig config
        )
        {
            string name = config.Name;
            // A second create with an existing name throws, even after the earlier market was
            // stopped, because its config entry remains.
            if (_configMap.ContainsKey(name))
            {
                throw new Exception("Market Already Exists With Name " + name);
            }
            _configMap.Add(name, (IMarketConfig) config);
            var matchingEngineMarket = new MatchingEngineMarket();
            // Returns whatever TryAdd reports; the config is already recorded at this point either
            // way.
            return _marketMap.TryAdd(name, matchingEngineMarket);
        }

        public bool CreateReplayMarket(IReplayMarketConfig config)
        {
            string name = config.Name;
            if (_configMap.ContainsKey(name))
            {
                throw new Exception("Market Already Exists With Name " + name);
            }
            _configMap.Add(name, (IMarketConfig) config);
            // Same path as the engine create, but it stores a replay config and builds a
            // TickReplayMarket.
            var matchingEngineMarket = new TickReplayMarket();
            return _marketMap.TryAdd(name, matchingEngineMarket);
        }

        public bool InitMatchingEngineMarket(string name)
        {
            IMarketConfig find;
            if (!_configMap.TryGetValue(name, out find))
            {
                throw new Exception("Market Config Not Found " + name);
            }
            // Rejects a name whose stored config is a replay config, so each market is initialised
            // only through the method that matches how it was created.
            if (!(find is IMarketEngineConfig engineConfig) )
            {
                throw new Exception("Config Not Matching " + name);
            }
            IMarket market;
            if (!_marketMap.TryGetValue(name, out market))
            {
                throw new Exception("Market Not Found " + name);
            }
            return market.Init((IMarketConfig) engineConfig);
        }

        public bool InitReplayMarket(string name)
        {
            IMarketConfig find;
            if (!_configMap.TryGetValue(name, out find))
            {
                throw new Exception("Market Config Not Found " + name);
            }
            if (!(find is IReplayMarketConfig replayConfig) )
            {
                throw new Exception("Config Not Matching " + name);
            }
            IMarket market;
            if (!_marketMap.TryGetValue(name, out market))
            {
                throw new Exception("Market Not Found " + name);
            }
            return market.Init((IMarketConfig) replayConfig);
        }

        public bool StartSimulation(string marketName, DateTimeWithZone startDateTime, DateTimeWithZone endDateTime, List<IMDReader> mdReaders = null, int heartbeatPeriodSecs = 1)
        {
            IMarket market = GetMarket(marketName);
            // Only markets implementing IMatchingEngineMarket can be started this way; the readers
            // and the heartbeat period (default one second) pass through unchanged.
            if (!(market is IMatchingEngineMarket marketEngine))
            {
                throw new Exception("Market not Matching Market " + marketName);
            }
            return marketEngine.StartSimulation(startDateTime, endDateTime, mdReaders, heartbeatPeriodSecs);
        }

        public bool IsMarketStarted(string name)
        {
            IMarket market;
            if (!_marketMap.TryGetValue(name, out market))
            {
                throw new Exception("Market Not Found " + name);
            }
            return market.IsStarted();
        }

        public bool IsThereMarketDataLeft(string name)
        {
            IMarket market;
            if (!_marketMap.TryGetValue(name, out market))
            {
                throw new Exception("Market Not Found " + name);
            }
            // Any market that is not an IMatchingEngineMarket reports no data left.
            if (market is IMatchingEngineMarket marketReplay)
            {
                return marketReplay.IsThereMarketDataLeft;
            }
            return false;
        }

        public MarketStateEnum GetMarketState(string name)
        {
            IMarket market;
            if (!_marketMap.TryGetValue(name, out market))
            {
                throw new Exception("Market Not Found " + name);
            }
            return market.MarketState;
        }

        public void StopMarket(string name)
        {
            IMarket market;
            // Because the market is removed first, it stays out of the active map even if Shutdown
            // then throws.
            if (!_marketMap.TryRemove( name, out market))
            {
                throw new Exception("Market Not Found");
            }
            market.Shutdown();
        }

        public IMarket GetActiveMarket(string name)
        {
            IMarket market;
            // Unlike the other lookups this does not throw; an unknown name yields null.
            _marketMap.TryGetValue(name, out market);
            return market;
        }

        public ICollection<IMarket> GetActiveMarkets()
        {
            return _marketMap.Values;
        }

        // Utility Methods

        private IMarket GetMarket(string marketName)
        {
            if(!_marketMap.TryGetValue(marketName, out IMarket market))
            {
                throw new Exception("Market Not Found "+ marketName);
            }
            return market;
        }

        // singleton
        private static readonly Lazy<MarketConfigManager> _instance = new Lazy<MarketConfigManager>(()=> new MarketConfigManager());


    }
}
