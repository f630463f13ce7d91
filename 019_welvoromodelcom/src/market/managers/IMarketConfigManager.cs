using welvoro.collections.time;
using welvoro.model.api.com;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.market;
using welvoro.model.api.com.playback;
using welvoro.model.com.agent.managers;
using welvoro.model.com.engine;
using welvoro.model.com.io;
using welvoro.model.com.market.matching;
using welvoro.model.com.playback.enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace welvoro.model.com.market.managers
{

    /// <summary>
    /// Registry of market configs and running markets, keyed by market name.
    /// </summary>
    public interface IMarketConfigManager
    {

        /// <summary>
        /// Init here the market id. other Init method will use it
        /// </summary>
        void Init();

        /// <summary>
        /// Every name-based query depends on a market having been created under that name first.
        /// </summary>
        bool IsMarketStarted(string name);

        bool IsThereMarketDataLeft(string name);


        MarketStateEnum GetMarketState(string name);





        void StopMarket(string name);

        IMarket GetActiveMarket(string name);

        ICollection<IMarket> GetActiveMarkets();



        


        #region Properties

        IAgentConfigManager AgentConfigManager { get; set; }

        IHighFrequencyEventProcessor HighFrequencyEventProcessor { get; set; }

        IEngine Engine { get; set; }

        #endregion


        #region Functions

        /// <summary>
        /// Instantiate and populate the MatchingEngine market
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        bool CreateMatchingEngineMarket(IMarketEngineConfig config);

        /// <summary>
        /// Instantiate and populate the Replay market
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        bool CreateReplayMarket(IReplayMarketConfig config);

        bool InitMatchingEngineMarket(string name);

        bool InitReplayMarket(string name);

        /// <summary>
        /// Start Simulation
        /// </summary>
        /// <param name="startDateTime"></param>
        /// <param name="endDateTime"></param>
        /// <param name="mdReaders"></param>
        /// <param name="heartbeatPeriodSecs"></param>
        /// <returns></returns>
        bool StartSimulation(string marketName, DateTimeWithZone startDateTime, DateTimeWithZone endDateTime, List<IMDReader> mdReaders = null, int heartbeatPeriodSecs = 1);

        #endregion


    }

}
