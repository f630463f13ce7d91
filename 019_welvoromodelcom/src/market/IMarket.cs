/*
 * Declares the contract every market implementation exposes to the engine and its agents. Its
 * lifecycle runs through Init with a market config, the login and started checks, and Shutdown,
 * while ProcessConfigChange takes later config updates. Orders enter through the new, replace and
 * cancel methods and the market-order placement calls. Market data reaches agents through
 * subscriptions and the Process overloads, each of which carries an instrument and a long
 * timestamp. Passive orders and market events are keyed first by agent and then by instrument.
 */
using System.Collections.Generic;
using welvoro.collections.time;
using welvoro.model.api.com;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.model.com.agent;
using welvoro.model.com.agent.events;
using welvoro.model.com.engine;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.io;
using welvoro.model.com.io.events;
using welvoro.model.com.market.matching;
using welvoro.model.com.utility;



namespace welvoro.model.com.market
{


    public interface IMarket
    {


        #region Properties

        string Name { get; set; }

        long PendingOrderTimeout { get; set; }

        MarketStateEnum MarketState { get; set; }

        #endregion


        #region Methods

        IClock GetClock();

        void ProcessConfig(IMarketConfig marketConfig);
        void ProcessConfigChange(IMarketConfig config);

        void ResetMarketData();



        void SetCheckPosition(bool checkPosition);

        IEngine Engine { get; }

        IHighFrequencyEventProcessor HighFrequencyEventProcessor { get; set; }

        void AcknowledgeTrade(IExecutionReport erm, bool ack, bool auto);


        IMarketConfig SessionConfig { get; set; }


        bool IsMarketDataOnly { get; set; }

        bool LoggedIn();

        bool IsStarted();

        bool Init(IMarketConfig config);

        void Shutdown();

        void RequestMarketData(IMarketDataRequest mdr);

        void NewOrderImpl(INewOrderSingle nos);

        void ReplaceOrderImpl(IOrderReplace or);

        void CancelOrderImpl(IOrderCancel oc);






        string GetNextOrderId();


        int GetNumSecDefs();


        bool IgnoreLegFills { get; set; }

        bool AddTimeToOrderID { get; set; }

        void EnqueueAgentEvent(IAgent<IAgentConfig> agent, IAgentEvent agentEvent);

        Dictionary<string, IAgent<IAgentConfig>> NameToAgentMap { get; }

        bool IsReadyForAction { get; }

        /// <summary>
        /// Looks up an order manager by instrument and a string name, which is the same key type
        /// NameToAgentMap uses for agents.
        /// </summary>
        IOrderManager OrderManagerForAgent(IInstrument inst, string name);
		IMarketCounters MarketCounters { get; }

        IDictionary<IInstrument, IInstrument> GetSecurityDefinitionMap();

        int GetNumSecurities();

        IOrderBook GetOrderBook(IInstrument instrument);

        /// <summary>
        /// Pairs with GetOrderBook, and both are keyed by instrument.
        /// </summary>
        void SetOrderBook(IInstrument instrument, IOrderBook book);

        IInstrumentInfo GetInstrumentInfo(IInstrument instrument);

        /// <summary>
        /// Registration takes a subscription, but unregistration identifies the listener by agent
        /// and instrument.
        /// </summary>
        void RegisterMarketDataEventListener(IInstrument instrument, IMarketDataSubscription sub);



        void UnregisterMarketDataEventListener(IAgent<IAgentConfig> listener, IInstrument instrument);

        void UnsubscribeAllMarketData();

        /// <summary>
        /// Each market-data kind has two overloads: one takes a flag about instrument latencies,
        /// and the other names a single agent instead.
        /// </summary>
        void Process(IOrderBook book, IInstrument instrument, long timeStamp,
            bool hasInstrumentLatencies);
        void Process(IOrderBook book, IInstrument instrument, long timeStamp,
            IAgent<IAgentConfig> agent);
        void Process(ITimeAndSales timeAndSales, IInstrument instrument, long timeStamp,
            bool hasInstrumentLatencies);
        void Process(ITimeAndSales timeAndSales, IInstrument instrument, long timeStamp,
            IAgent<IAgentConfig> agent);
        void Process(AMMarketEvent mEvent, IInstrument instrument, long timeStamp);
        void Process(ISessionHighLow highLow, IInstrument instrument, long timeStamp);


        /// <summary>
        /// Takes an instrument on its own and reports the outcome as a bool, unlike the void
        /// market-data overloads.
        /// </summary>
        bool Process(IInstrument sd);

        void ProcessLogout();
        /// <summary>
        /// The returned wrapper is the handle that CancelMarketOrder takes; the second overload
        /// differs only by an extra ITrader.
        /// </summary>
        IMarketOrderWrapper PlaceMarketOrderOrder(IAgent<IAgentConfig> source, IInstrument instrument,
            long qty, MarketOrderMethod method, long methodParam, IOrderBook book, string comment);
        IMarketOrderWrapper PlaceMarketOrderOrder(IAgent<IAgentConfig> source, IInstrument instrument,
                                                  long qty, MarketOrderMethod method, long methodParam, IOrderBook book, ITrader trader, string comment);

        void CancelMarketOrder(IMarketOrderWrapper order);

        /// <summary>
        /// Has the same per-instrument shape as one entry of the map that
        /// GetPassiveOrdersPerAgentMap returns.
        /// </summary>
        Dictionary<IInstrument, AMPassiveOrders> GetPassiveOrdersForAgent(IAgent<IAgentConfig> agent);

        Dictionary<IAgent<IAgentConfig>, Dictionary<IInstrument, AMPassiveOrders>> GetPassiveOrdersPerAgentMap();

        /// <summary>
        /// Both setters are addressed by source agent and instrument, matching that nested map, and
        /// each takes a useBatch flag.
        /// </summary>
        void SetPassiveOrders(IAgent<IAgentConfig> source, IInstrument instrument, AMPassiveOrders newPassiveOrders, bool useBatch);

        void SetMarketEvents(IAgent<IAgentConfig> source, IInstrument instrument, List<AMMarketEvent> marketEvents, bool useBatch);
        #endregion


    }






}
