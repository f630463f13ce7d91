using System.Collections.Generic;
using welvoro.collections.time;
using welvoro.collections.wrappers;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.playback;
using welvoro.model.com.agent;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.playback;

namespace welvoro.model.com.market.matching
{
    /// <summary>
    /// Market that runs its own thread, processing an inbound queue of order batches and an
    /// outbound queue of events.
    /// </summary>
    public interface IMatchingEngineMarket : IMarket, IOrderResponseProcessor
    {
        //-----------------------------------------------------------------
        bool Init(IMarketEngineConfig config);

        /// <summary>
        /// Thread body; it is expected to keep running until Shutdown.
        /// </summary>
        void Run();

        /// <summary>
        /// Determine if the MatchingEngineMarket thread has been launched
        /// </summary>
        /// <returns></returns>
        bool LoggedIn();

        /// <summary>
        /// Returns true if the MatchingEngineMarket thread is running
        /// </summary>
        /// <returns></returns>
        bool IsStarted();

        /// <summary>
        /// In discrete mode the market advances on events instead of wall-clock time.
        /// </summary>
        bool IsDiscreteMode();

        /// <summary>
        /// End MatchingEngineMarket thread and terminate
        /// </summary>
        void Shutdown();

        //-----------------------------------------------------------------
        void EnqueueOutboundEvent(object data, IInstrument instrument);
        void EnqueueInboundEvent(IOrderBatch orderBatch);
        //-----------------------------------------------------------------
        ITickReplayMarket TickReplayMarket { get; set; }
        /// <summary>
        /// Numeric id, separate from the char ids handed out by the config manager.
        /// </summary>
        long MarketID { get; set; }
        

        /// <summary>
        /// Process market data it it exists in the replay file...
        /// </summary>
        /// <param name="securityDefinition"></param>
        void ProcessMDEvent(IInstrument securityDefinition);

        void ProcessMDEvent(long timestamp, IInstrument instrument, IOrderBook book);
        void ProcessMDEvent(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales);
        void ProcessMDEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent);
        /// <summary>
        /// Entry point for market data coming from outside the replay, already timestamped.
        /// </summary>
        void ProcessExternalMDEvent(TimestampedData<IInstrument> md);

        /// <summary>
        /// Closing an instrument's inbound queue ends further market data for that instrument.
        /// </summary>
        void CloseInboundMarketDataQueue(IInstrument instrument);

        /// <summary>
        /// Process order response (usually form external OrderManager
        /// </summary>
        /// <param name="orderResponse"></param>
        void ProcessOrderResponse(IOrderResponse orderResponse);


        // wrapper
        int GetInboundMsgQueueSize();
        void Logon();
        void SetLiveDataSource(bool isLiveData);
        bool IsLiveDataSource();
        void ScheduleTimerEvent(IAgentTimerTask timerTask);
        void SchedulePeriodicMarketTimerEvent(IMarketTimerTask task, long periodicity);
        /// <summary>
        /// Delay is given in milliseconds, while the periodic timer takes its own periodicity
        /// value.
        /// </summary>
        void ScheduleMarketOrderTimerEvent(IMarketOrderTimerTask task, long delayMs);
        string GetNextOrderId();
        void PublishOrderBook(IInstrument instrument);


        bool FastMode { get; }

        /// <summary>
        /// The tick player supplies recorded data; it must be attached before a simulation starts.
        /// </summary>
        void AttachTickPlayer(ITickPlayer tickPlayer);




        /// <summary>
        /// Queue size at which inbound flow is throttled; compare it with GetInboundMsgQueueSize.
        /// </summary>
        long GetInboundMsgQueueSizeThrottle();


        /// <summary>
        /// Inform whether there's by any chance any more market data to play...
        /// </summary>
        bool IsThereMarketDataLeft { get; }


        /// <summary>
        /// PLAYBACK MARKET START SIMULATION
        /// </summary>
        /// <param name="startDateTime"></param>
        /// <param name="endDateTime"></param>
        /// <param name="mdReaders"></param>
        /// <param name="heartbeatPeriodSecs"></param>
        /// <returns></returns>
        bool StartSimulation(DateTimeWithZone startDateTime, DateTimeWithZone endDateTime, List<IMDReader> mdReaders = null, int heartbeatPeriodSecs = 1);



        /// <summary>
        /// Instrument of the event currently being processed.
        /// </summary>
        IInstrument EventInstrument { get; set; }
    }
}
