/*
 * Turns lists of per-agent string dictionaries into live trading agents, with one builder method
 * per agent class. Every builder walks its list in order. For each entry it builds that class's
 * external config from the market name, simulation id, shared id list and the entry, then
 * constructs the agent under the config's Name. It then records the pair in the caller's
 * dictionary, registers the agent with the engine, and starts it by passing the config. The caller
 * owns both the dictionary and the id list; builders only add to them. Most builders also switch
 * off very basic logging when the market config sets ThrottleLogger.
 */
namespace welvoro.engine.com.agents.helpers
{
    using System.Collections.Generic;
    using welvoro.engine.com.agents.intraday;
    using welvoro.engine.com.agents.intraday.momentum;
    using welvoro.engine.com.agents.intraday.random;
    using welvoro.engine.com.agents.intraday.reversion;
    using welvoro.engine.com.agents.instutitonal;
    using welvoro.model.api.com.agent;
    using welvoro.core.com.market.matching;
    using welvoro.model.api.com.config;
    using welvoro.engine.com.agents.meanreversion;
    using welvoro.engine.com.agents.momentum;
    using welvoro.engine.com.agents.pairstrader;
    using welvoro.engine.com.agents.random;
    using welvoro.model.api.com.engine;
    using welvoro.engine.com.agents.marketmaker;

    /// <summary>
    /// Holds no state of its own: every method is static, and all results live in the engine and in
    /// the dictionaries passed in.
    /// </summary>
    public class AgentGenerators
    {
        /// <summary>
        /// Builds random traders whose names come from the config constructor, not from a counter
        /// here. Unlike most builders in this class, it never touches EnableVeryBasicLogging, so
        /// ThrottleLogger has no effect on random traders.
        /// </summary>
        public static void MakeRandomTradersFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<RandomTrader, RandomTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> randomTraderConfList
        )
        {
            int traderId = 0;
            // An empty list adds, registers and starts nothing. A null list throws
            // NullReferenceException here, before any agent is made.
            foreach (var trader in randomTraderConfList)
            {
                // The same uniqueIds list object is handed to every config built in the loop.
                var externalConfig = new RandomTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                var newAgent = new RandomTrader(externalConfig.Name);
                // The pair is recorded before registration, so the caller's dictionary already
                // holds the agent if RegisterAgent or StartAgent then throws. Dictionary.Add
                // itself throws if an equal key is already present.
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                // StartAgent receives only the config. The agent was registered on the line above
                // under the Name this config carries, and every builder keeps this
                // register-then-start order.
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds inventory market makers using the shared steps, with the logging override applied
        /// before each one starts.
        /// </summary>
        public static void MakeMarketMakersFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<InvMarketMaker, InvMarketMaker_ExternalConfig> agents,
            List<Dictionary<string, string>> MMConfList
        )
        {
            int traderId = 0;
            foreach (var trader in MMConfList)
            {
                var externalConfig = new InvMarketMaker_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                // When ThrottleLogger is true, the flag is forced off after the config constructor
                // has run, so it overrides any value that constructor set. When it is false, the
                // constructor's value stands.
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new InvMarketMaker(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds pairs traders using the same steps as the market makers, including the logging
        /// override.
        /// </summary>
        public static void MakePairsTradersFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<PairsTrader, PairsTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> pairsTraderConfList
        )
        {
            int traderId = 0;
            foreach (var trader in pairsTraderConfList)
            {
                var externalConfig = new PairsTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new PairsTrader(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }


        /// <summary>
        /// Builds momentum traders whose names are made here rather than inside the config.
        /// ThrottleLogger is not consulted, so logging stays as the config constructor set it.
        /// </summary>
        public static void MakeMomentumTradersFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<MomentumTrader, MomentumTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> momentumConfList
        )
        {
            string AGENT_FORMAL_NAME = "TrendFollower";
            int traderId = 0;
            foreach (var trader in momentumConfList)
            {
                // The name is "TrendFollower-" + simId + "-" + traderId, with the counter starting
                // at 0 on each call. For example, with simId 3 the third entry becomes
                // "TrendFollower-3-2". Two calls with the same simId therefore produce the same
                // names.
                var externalConfig = new MomentumTrader_ExternalConfig(AGENT_FORMAL_NAME + "-" + simId.ToString() + "-" + traderId.ToString(), mec.Name, simId, uniqueIds, trader);
                var newAgent = new MomentumTrader(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }


        /// <summary>
        /// Builds mean reversion traders, naming them here in the same way as the momentum builder,
        /// and also without applying ThrottleLogger.
        /// </summary>
        public static void MakeMeanReversionTradersFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<MeanReversionTrader, MeanReversionTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> meanReversionConfList
        )
        {
            string AGENT_FORMAL_NAME = "MeanReversion";
            int traderId = 0;
            foreach (var trader in meanReversionConfList)
            {
                // With simId 7, the first entry is named "MeanReversion-7-0" and the next one
                // "MeanReversion-7-1".
                var externalConfig = new MeanReversionTrader_ExternalConfig(AGENT_FORMAL_NAME + "-" + simId.ToString() + "-" + traderId.ToString(), mec.Name, simId, uniqueIds, trader);
                var newAgent = new MeanReversionTrader(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }


        /// <summary>
        /// Builds ZeroInfoTrader agents from IntradayTrader_ExternalConfig, the config type shared
        /// by all the intraday builders below. Only the agent class constructed differs between
        /// them, and the list parameter keeps the opening-range name.
        /// </summary>
        public static void MakeZeroInfoTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<ZeroInfoTrader, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> openingRangeTrendTraderConfList
        )
        {
            int traderId = 0;
            foreach (var trader in openingRangeTrendTraderConfList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new ZeroInfoTrader(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }


        /// <summary>
        /// Builds OpeningRangeTrend agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeOpeningRangeTrendTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<OpeningRangeTrend, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> openingRangeTrendTraderConfList
        )
        {
            int traderId = 0;
            foreach (var trader in openingRangeTrendTraderConfList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new OpeningRangeTrend(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds ScalperReversion agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeScalperReversionTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<ScalperReversion, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new ScalperReversion(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds RsiReversion agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeRsiReversionTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<RsiReversion, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new RsiReversion(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds PullbackReversion agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakePullbackReversionTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<PullbackReversion, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new PullbackReversion(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }
        /// <summary>
        /// Builds DailyReversion agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeDailyReversionTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<DailyReversion, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new DailyReversion(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }
        /// <summary>
        /// Builds AggressorTrend agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeAggressorTrendTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<AggressorTrend, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new AggressorTrend(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }
        /// <summary>
        /// Builds BreakoutTrend agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeBreakoutTrendTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<BreakoutTrend, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> confList
        )
        {
            int traderId = 0;
            foreach (var trader in confList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new BreakoutTrend(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }

        /// <summary>
        /// Builds HighLowTrend agents from the shared intraday config type, with the logging
        /// override.
        /// </summary>
        public static void MakeHighLowTrendTraderFromList(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<HighLowTrend, IntradayTrader_ExternalConfig> agents,
            List<Dictionary<string, string>> highLowTrendTraderConfList
        )
        {
            int traderId = 0;
            foreach (var trader in highLowTrendTraderConfList)
            {
                var externalConfig = new IntradayTrader_ExternalConfig(mec.Name, simId, uniqueIds, trader);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new HighLowTrend(externalConfig.Name);
                agents.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                traderId++;
            }
        }


        /// <summary>
        /// Builds long/short institutions from institution_ExternalConfig, which is also used by
        /// the Chok, long-only and sector-rotate builders. Here the counter is named instId and
        /// plays no part in naming.
        /// </summary>
        public static void MakeLongShortInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<LongShortInstitution, institution_ExternalConfig> longShortInstitutions,
            List<Dictionary<string, string>> longShortInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in longShortInstConfigurations)
            {
                var externalConfig = new institution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new LongShortInstitution(externalConfig.Name);
                longShortInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }


        /// <summary>
        /// Builds dividend long/short institutions from their own
        /// dividendInstitution_ExternalConfig type, rather than the generic institution config.
        /// </summary>
        public static void MakeDividendLongShortInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<DividendLongShortInstitution, dividendInstitution_ExternalConfig> dividendLongShortInstitutions,
            List<Dictionary<string, string>> dividendLongShortInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in dividendLongShortInstConfigurations)
            {
                var externalConfig = new dividendInstitution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new DividendLongShortInstitution(externalConfig.Name);
                dividendLongShortInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }


        /// <summary>
        /// Builds HarkBrokerInstitution agents from their own harkBrokerInstitution_ExternalConfig
        /// type, with the logging override.
        /// </summary>
        public static void MakeHarkBrokerInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<HarkBrokerInstitution, harkBrokerInstitution_ExternalConfig> harkBrokerInstitutions,
            List<Dictionary<string, string>> harkBrokerInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in harkBrokerInstConfigurations)
            {
                var externalConfig = new harkBrokerInstitution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new HarkBrokerInstitution(externalConfig.Name);
                harkBrokerInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }


        /// <summary>
        /// Builds ChokInstitution agents from the generic institution config. The method and
        /// parameter names spell the class differently from the type, but the type constructed is
        /// ChokInstitution.
        /// </summary>
        public static void MakeChockInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<ChokInstitution, institution_ExternalConfig> chockInstitutions,
            List<Dictionary<string, string>> chockInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in chockInstConfigurations)
            {
                var externalConfig = new institution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new ChokInstitution(externalConfig.Name);
                chockInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }


        /// <summary>
        /// Builds LongInstitution agents. Its parameters keep the long/short names, yet the
        /// dictionary holds LongInstitution keys.
        /// </summary>
        public static void MakeLongOnlyInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<LongInstitution, institution_ExternalConfig> longShortInstitutions,
            List<Dictionary<string, string>> longShortInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in longShortInstConfigurations)
            {
                var externalConfig = new institution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new LongInstitution(externalConfig.Name);
                longShortInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }


        /// <summary>
        /// Builds SectorRotateInstitution agents from the generic institution config. The
        /// parameters also keep the long/short names here.
        /// </summary>
        public static void MakeSectorRotateInstitutions(
            AMEngine engine,
            MarketEngineConfig mec,
            int simId,
            List<string> uniqueIds,
            Dictionary<SectorRotateInstitution, institution_ExternalConfig> longShortInstitutions,
            List<Dictionary<string, string>> longShortInstConfigurations
        )
        {
            int instId = 0;
            foreach (var inst in longShortInstConfigurations)
            {
                var externalConfig = new institution_ExternalConfig(mec.Name, simId, uniqueIds, inst);
                if (mec.ThrottleLogger) { externalConfig.EnableVeryBasicLogging = false; }
                var newAgent = new SectorRotateInstitution(externalConfig.Name);
                longShortInstitutions.Add(newAgent, externalConfig);
                engine.RegisterAgent(newAgent);
                engine.StartAgent(externalConfig);
                instId++;
            }
        }
    }
}
