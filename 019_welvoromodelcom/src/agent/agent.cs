/*
 * Declares the contracts for trading agents and the data around them; none of these types holds
 * any behaviour. An agent takes incoming events through EnqueueEvent and works them off in
 * ProcessAgentEvents. It is started and stopped with a config, and each of those calls returns an
 * IAgentEvent. It places market orders and keeps their wrappers both by string key and as a
 * collection. The data, thread and timer-task types each refer to an agent or its config.
 * Positions are kept per agent name, then per fungible asset in a sorted C5 map.
 */
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.io;
using welvoro.model.com.io.enums;
using welvoro.model.com.market.matching;
using welvoro.model.com.utility;
using System;
using System.Collections;
using System.Collections.Generic;


namespace welvoro.model.com.agent
{
    /// <summary>
    /// Ordering comes from IComparable, so each implementer decides how agent records sort. The
    /// algorithm state and the agent state are kept as two separate enums.
    /// </summary>
    public interface IAgentData :  IComparable<IAgentData>
    {
        String Name { get; set; }
        long StartTime { get; set; }
        api.com.config.IAgentConfig AgentConfig { get; set; }
        AlgoStateEnum AlgoState { get; set; }
        AgentStateEnum AgentState { get; set; }
    }

    /// <summary>
    /// Lookups go two levels deep: agent name to an instrument-positions map, and within that map,
    /// asset to position. ShallowCopyTo fills a target of the same two-level shape.
    /// </summary>
    public interface IAgentPositionsMap
    {
        void AddInstrumentPositionMap(string agentName, IInstrumentPositionsMap map);
        IInstrumentPositionsMap GetAgentPositions(string agentName);
        IDictionary<string, IInstrumentPositionsMap> GetAgentPositionMap();
        void InjectInstrument(IInstrument sd);
        void ShallowCopyTo(IDictionary<string, IDictionary<IFungibleAsset, IPosition>> targetMap);
    }

    public interface IAgentThread
    {
        IAgent<api.com.config.IAgentConfig> Agent { get; }
        void Start();
    }

    /// <summary>
    /// Run comes with and without a timestamp. Periodic, DelayMs, FireTimeMs and SetFutureFireTime
    /// describe when the task fires, and Cancel reports its outcome as a bool.
    /// </summary>
    public interface IAgentTimerTask : IRunnable
    {
        String ID { get; }
        IAgent<api.com.config.IAgentConfig> Agent { get; }
        bool Periodic { get; }
        long DelayMs { get; }
        void Run();
        void Run(long timestamp);
        bool Cancel();
        bool IsCancelled();
        bool IsDone();
        long FireTimeMs();
        void SetFutureFireTime(long time);
    }

    public interface IAgent<TConfig> : IRunnable where TConfig : api.com.config.IAgentConfig
    {
        bool AutoDeductFillsFromPassiveOrders { get; set; }
        IHighFrequencyEventProcessor HighFrequencyEventProcessor { get; set; }
        AgentStateEnum CurrentState { get; set; }
        AlgoStateEnum AlgoState { get; set; }
        void SendAgentStateDetails();
        IInstrumentInfo GetInstrumentInfo(IInstrument inst);
        IDictionary<IInstrument, IInstrumentInfo> GetInstrumentInfo();
        long GetStartTime();
        long GetUptimeMsec();
        IMatchingEngineMarket MatchingEngineMarket { get; set; }
        void AcknowledgeTrade(IExecutionReport erm, bool ack);
        /// <summary>
        /// Each of the three overloads adds one argument to the one before: first an explicit order
        /// book, then also an ITrader.
        /// </summary>
        IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity, MarketOrderMethod method, long methodParam, String comment);
        IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity, MarketOrderMethod method, long methodParam, IOrderBook orderbook, String comment);
        IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity, MarketOrderMethod method, long methodParam, IOrderBook orderbook, ITrader trader, String comment);
        void AddActiveMarketOrder(IMarketOrderWrapper market);
        IDictionary<String, IMarketOrderWrapper> ActiveMarketOrdersMap { get; }
        ICollection<IMarketOrderWrapper> ActiveMarketOrders { get; }
        void EnqueueEvent(IAgentEvent agentEvent);
        IAgentEvent Start(api.com.config.IAgentConfig agentConfig);
        IAgentEvent Stop(api.com.config.IAgentConfig agentConfig);
        void Run();
        void ProcessAgentEvents();
        String Name { get; set; }
        void SetQueueSize(int queueSize);
        String StrategyId { get; }
        void SetHighFrequencyEventProcessor(IHighFrequencyEventProcessor highFrequencyEventProcessor);
        welvoro.model.com.engine.IEngine Engine { set; }
        com.utility.IClock Clock { get; set; }
        bool IsThreaded { get; }
        void SetPassiveOrders(IInstrument instrument, AMPassiveOrders passiveOrders);
        bool CoalesceOrderBookUpdates { get; set; }
        /// <summary>
        /// Equals and GetHashCode are redeclared with new so they become members of the interface
        /// itself; a class's public overrides of the object methods satisfy them.
        /// </summary>
        new bool Equals(Object obj);
        new int GetHashCode();
        bool IsStrategyListeningToSimulationId(long simulationId);
        api.com.config.IAgentConfig AgentConfig { get; set; }
    }

    public interface IInstrumentPositionsMap
    {
        /// <summary>
        /// Map is a C5 TreeDictionary, so assets are held in sorted order, and Assets exposes them
        /// as a sorted collection.
        /// </summary>
        C5.TreeDictionary<IFungibleAsset, IPosition> Map { get; }
        IPosition GetPosition(IFungibleAsset asset);
        C5.ISorted<IFungibleAsset> Assets { get; }
    }

    /// <summary>
    /// All twelve members are read-write strings, handed as one object to the third
    /// PlaceMarketOrder overload of IAgent.
    /// </summary>
    public interface ITrader
    {
        String Account { get; set; }
        String NoAllocs { get; set; }
        String SenderSubID { get; set; }
        String TargetSubID { get; set; }
        String Rule80A { get; set; }
        String CustomerOrFirm { get; set; }
        String ClearingAccount { get; set; }
        String ClientID { get; set; }
        String OmnibusAccount { get; set; }
        String CtiCode { get; set; }
        String CustomerAccountRefId { get; set; }
        String ClearingFirm { get; set; }
    }
}
