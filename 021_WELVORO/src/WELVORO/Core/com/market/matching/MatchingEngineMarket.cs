/*
 * Runs a simulated market on one worker thread that consumes a single ordered queue of market
 * data, agent orders, order responses and marker messages, and fires scheduled timers between
 * them. Producers call ProcessMDEvent, which stamps data with strictly increasing timestamps and
 * hands it over through a concurrent queue. Run drains that queue into _inboundMessages, either
 * directly or, when raw mode is off, through per-instrument InboundMarketDataQueue buffers that
 * reorder trades against books. Run then takes one entry per pass and dispatches it by type to
 * matching engines, the tick replay market or agent processing. Outbound results are re-queued
 * with latency added, and unless the source is live the simulated clock is only moved forward by
 * SetInternalTimestamp. Init must run first because it builds the queues and starts the thread,
 * and Shutdown drains everything before Run's loop is allowed to stop.
 */
using welvoro.core.com.agent;
using welvoro.core.com.agent.managers;
using welvoro.core.com.financial.orders;
using welvoro.core.com.market.collections;
using welvoro.core.com.utility;
using welvoro.collections.wrappers;
using welvoro.collections.time;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.model.api.com.playback;
using welvoro.model.com.agent;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.market;
using welvoro.model.com.market.matching;
using welvoro.model.com.playback;
using welvoro.model.com.utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using welvoro.core.com.market.matching.engine;

namespace welvoro.core.com.market.matching{
    public partial class MatchingEngineMarket : Market, IMatchingEngineMarket, ITimeKeepingRunnable
    {
        /// <summary>
        /// Guards _inboundMessages: AddInboundMessage enqueues under it from any thread, and Run
        /// peeks and dequeues under it.
        /// </summary>
        private readonly object _inboundMDLocker = new object();
        private readonly object _timerLocker = new object();
        /// <summary>
        /// When true, drained market data goes straight into _inboundMessages. When false, each
        /// item first passes through its instrument's InboundMarketDataQueue, and the starvation
        /// check and the queue cleaning in Run, Shutdown and AwaitEmptyQueues take effect.
        /// </summary>
        bool _isRawMdMode = true;
        /// <summary>
        /// How long Run waits after it detects market data starvation before it force-flushes the
        /// per-instrument buffers.
        /// </summary>
        private readonly int _postStarvationSleepTimeMillis = 5000;
        /// <summary>
        /// Runs Run(); created and started in Init.
        /// </summary>
        private TimeKeepingThread _marketThread;
        /// <summary>
        /// Thread that feeds simulated market data; created by StartSimulation, and its
        /// IsProcessing flag backs IsThereMarketDataLeft.
        /// </summary>
        private SimRunningThread _simThread = null;
        private bool _fastMode;
        private IMarketEngineConfig _config;
        private bool _loggedIn;
        /// <summary>
        /// Simulated clock in nanoseconds; Init replaces it, so internal time starts again from
        /// zero.
        /// </summary>
        private MESClock _clock= new MESClock();
        private bool _running;
        private bool _isStarted;
        /// <summary>
        /// A live data source gets the clock's GetSystemClock; otherwise the simulated MESClock is
        /// returned, whose time only advances through SetInternalTimestamp. GetInternalTimestamp
        /// reads whichever clock is returned here.
        /// </summary>
        public override IClock GetClock()
        {
            if (IsLiveDataSource())
            {
                return _clock.GetSystemClock();
            }
            return _clock;
        }

        private bool _isProcessingHistoricalData;
        /// <summary>
        /// Timestamp of the last drained market data item, updated only when raw mode is off; it is
        /// both the trigger and the flush cutoff for the starvation check in Run.
        /// </summary>
        private long _lastRecvMDTimestamp;

        private RealTimePlaybackSettings _realTimePlayback;

        /// <summary>
        /// Every item the market thread processes, taken in the order FIFOEntry defines; guarded by
        /// _inboundMDLocker.
        /// </summary>
        private Medallion.Collections.PriorityQueue<FIFOEntry> _inboundMessages;
        private Medallion.Collections.PriorityQueue<FIFOEntry> _scheduledTimers; //Timers and heartbeat tasks
        /// <summary>
        /// Thread-safe handoff from ProcessMDEvent callers to the market thread, which empties it
        /// at the top of each Run pass.
        /// </summary>
        private ConcurrentQueue<TimestampedData<IInstrument>> _inboundMD;
        /// <summary>
        /// One engine per instrument, created lazily by GetMatchingEngine.
        /// </summary>
        private Dictionary<IInstrument, IMatchingEngine> _matchingEngineMap;
        /// <summary>
        /// Per-instrument reordering buffers, used only when raw mode is off; created lazily by
        /// GetInboundMarketDataQueue.
        /// </summary>
        private Dictionary<IInstrument, InboundMarketDataQueue> _inboundDataMap;
        /// <summary>
        /// Last stamp assigned by ProcessMDEvent; each new stamp is at least one above it, so
        /// market data timestamps strictly increase.
        /// </summary>
        private long _inboundMDLastTimestamp;
        /// <summary>
        /// Highest timestamp ever passed to AddInboundMessage.
        /// </summary>
        private long _inboundMessagesLastTimestamp;
        /// <summary>
        /// Timestamp of the item most recently handled by ProcessTimestampedData; for a live source
        /// it is the base time for outbound events.
        /// </summary>
        private long _processedMessagesLastTimestamp;

        private TimestampedData<IInstrument> _inboundMDLastData;
        /// <summary>
        /// Passed to SimulationRunnable when StartSimulation builds the simulation thread.
        /// </summary>
        public IInstrument EventInstrument { get => _eventInstrument; set => _eventInstrument = value; }
        private IInstrument _eventInstrument;
        /// <summary>
        /// Receives replayed books, trades and events outside fast mode, and supplies the
        /// instrument list and the trading status used by StartSimulation, AttachTickPlayer and
        /// SendBatch.
        /// </summary>
        private ITickReplayMarket _tickReplayMarket;
        /// <summary>
        /// While non-null, NewOrderImpl, ReplaceOrderImpl and CancelOrderImpl add to this batch
        /// instead of enqueuing each order; SendBatch sends it and clears it.
        /// </summary>
        private OrderBatch _currentBatch;

        //MEM logging

        MEMLogging _memLogging = new MEMLogging();
        /// <summary>
        /// Minimum gap between throttled book logs: 1,000,000,000 ns, that is one second.
        /// </summary>
        readonly long bookLogNanos = 1000000000L;
        private long lastBookNanos;
        /// <summary>
        /// Earliest timestamp at which the next throttled book log may be written; it starts at 0,
        /// so the first book is always logged.
        /// </summary>
        private long nextBookNanos;

        public override bool LoggedIn()
        {
            return _loggedIn;
        }

        public override bool IsStarted()
        {
            return _isStarted;
        }

        public bool IsDiscreteMode()
        {
            return false;
        }

        /// <summary>
        /// Resets state, builds every queue and map, applies the config, then starts the market
        /// thread. The thread reads these collections as soon as it starts, so they must exist
        /// before _marketThread.Start().
        /// </summary>
        public bool Init(IMarketEngineConfig config)
        {
            this._config = config;
            // Must be true before the thread starts, because Run loops only while LoggedIn() is
            // true and would otherwise exit at once.
            this._loggedIn = true;
            _fastMode = false;
            Name = config.Name;
            _clock = new MESClock();
            MarketID = config.MatchingMarketID;

            this._inboundMessages = new Medallion.Collections.PriorityQueue<FIFOEntry>(100);
            this._scheduledTimers = new Medallion.Collections.PriorityQueue<FIFOEntry>(100);
            this._inboundMD = new ConcurrentQueue<TimestampedData <IInstrument>>();
            this._matchingEngineMap = new Dictionary<IInstrument, IMatchingEngine>();
            this._inboundDataMap = new Dictionary<IInstrument, InboundMarketDataQueue>();

            this._realTimePlayback = new RealTimePlaybackSettings();

            // Both UpdateLatencySettings and UpdateAuditTrail have empty bodies here.
            UpdateLatencySettings();

            ProcessConfig(this._config);

            // Thread name is the prefix, a dash and the market name, for example
            // "MatchingMarket-Sim1".
            _marketThread = new TimeKeepingThread(this, _threadNamePrefix + "-" + Name);
            // ProcessMDEvent drops data while this is false, so market data is accepted only from
            // here until Shutdown.
            _running = true;
            _marketThread.Start();
            this._isStarted = true;
            
            UpdateAuditTrail();

            return true;
        }
        public static string _threadNamePrefix = "MatchingMarket";

        /// <summary>
        /// Accepts only an IMarketEngineConfig; any other config type throws instead of returning
        /// false.
        /// </summary>
        public override bool Init(IMarketConfig configuration)
        {
            
            if(configuration is IMarketEngineConfig marketEngineConfig)
            {
                return Init(marketEngineConfig);
            }
            throw new System.Exception("Matching Market Initialization Failure to Type Check");
        }

        private partial class MESClock : IClock
        {
            /// <summary>
            /// Simulated time in nanoseconds; public so SetInternalTimestamp can raise it directly.
            /// </summary>
            public long _internalTimestamp;

            public long GetNanoTime()
            {
                return _internalTimestamp;
            }

            /// <summary>
            /// Integer division truncates: 2,999,999 ns gives 2 ms.
            /// </summary>
            public long GetMilliTime()
            {
                return GetNanoTime() / 1000000;
            }
        }

        /// <summary>
        /// Holds the playback options; in this code only isLiveDataSource and maxDiffForSleepMs are
        /// read.
        /// </summary>
        private class RealTimePlaybackSettings
        {
            public bool isEnabled = false;
            public double speedMult;
            public long minSleepTimemMs = 10;
            /// <summary>
            /// Three hours in milliseconds, 10,800,000. When the next inbound message is further
            /// ahead of the simulated clock than this, due timers are moved to that message's time
            /// instead of firing at their own time.
            /// </summary>
            public long maxDiffForSleepMs = Time.NanoToMillisec(Time.HourToNanosec(3));
            public bool isLiveDataSource = false;
        }

        /// <summary>
        /// Market thread body. Each pass drains the handoff queue, checks for starvation, waits
        /// while nothing is queued, fires timers that fall before the head message, then dequeues
        /// and processes exactly one message. Any exception is printed and rethrown, which ends the
        /// thread.
        /// </summary>
        public void Run()
        {
            while (LoggedIn())
            {
                try
                {
                    //Drain market data queue ASAP into the priority queue
                    while (_inboundMD.TryDequeue(out TimestampedData<IInstrument> md))
                    {
                        if (_isRawMdMode)
                        {
                            AddInboundMessage(md);
                        }else{
                        // Before buffering a new item, books and events that are more than 50 ms
                        // older than its timestamp are released from every instrument's buffer.
                        CleanInboundMarketDataQueues(md.timestamp);
                            GetInboundMarketDataQueue(md.Key).EnqueueMDEvent(md);
                        }
                        if (!_isRawMdMode)
                        {
                            _lastRecvMDTimestamp = md.timestamp;
                        }
                    }

                    //Market Data Starvation Check
                    if (_inboundMessages.Count == 0 && _lastRecvMDTimestamp > 100000 && !_isRawMdMode)
                    {
                        Thread.Sleep(_postStarvationSleepTimeMillis);
                        CleanInboundMarketDataQueues(_lastRecvMDTimestamp);
                    }

                    // Outside CLOSED, an empty queue means a 100 ms sleep and a fresh pass; only
                    // the null-head case changes control flow. During Shutdown the state is
                    // CLOSED, so this skip is bypassed and timers and leftover messages keep being
                    // handled.
                    if (MarketState != MarketStateEnum.CLOSED && LoggedIn())
                    {
                        FIFOEntry head;
                        lock (_inboundMDLocker)
                        {
                            head = _inboundMessages.Count > 0 ? _inboundMessages.Peek() : null;
                        }
                        if (head == null || head.Entry.data is not IInstrument)
                        {
                            if (head == null)
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                        }
                    }

                    //Process jobs scheduled periodically in the past
                    ProcessTimerTasks();


                    // Other threads may enqueue while this sleeps, so the count is checked again
                    // below.
                    if (_inboundMessages.Count == 0)
                    {
                        Thread.Sleep(25); //sleep to make execution a little bit more deterministic with even execution real-time for market data+clock feeds
                    }

                    if (_inboundMessages.Count == 0)
                    {
                        continue;
                    }


                    FIFOEntry fifoEntry = null;
                    lock (_inboundMDLocker)
                    {
                        fifoEntry = _inboundMessages.Dequeue();
                    }

                    // A null payload with timestamp 0 is the marker added during Shutdown; it
                    // makes every listening agent process its events. The marker still reaches
                    // ProcessTimestampedData, where no type matches but the processed timestamp is
                    // updated.
                    if (fifoEntry.Entry.data == null)
                    {
                        if (fifoEntry.Entry.timestamp == 0)
                        {
                            //NULL Data Message Received , Agent Events Processing
                            ProcessAllAgentEventsForAllRunningAgents();
                        }
                    }


                    TimestampedData<IInstrument> td = fifoEntry.Entry;
                    ProcessTimestampedData(td);

                    // SleepMES has no body, so the gap to the next message causes no wait.
                    FIFOEntry nextHead = _inboundMessages.Count > 0 ? _inboundMessages.Peek() : null;
                    if (nextHead != null)
                    {
                        SleepMES(nextHead.Entry.timestamp - td.timestamp);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Binds the subscribing agent to this market unless it is already bound to another one,
        /// whose binding is left as it is.
        /// </summary>
        public override void RegisterMarketDataEventListener(IInstrument instrument, IMarketDataSubscription sub)
        {
            base.RegisterMarketDataEventListener(instrument, sub);
            IAgent<IAgentConfig> agent = sub.Subscriber;
            if (agent != null)
            {
                if (agent.MatchingEngineMarket == null || agent.MatchingEngineMarket == this)
                {
                    agent.MatchingEngineMarket = this;
                }
            }

        }

        /// <summary>
        /// Timers run only while there is also an inbound message, and only those stamped strictly
        /// earlier than it: a timer at 1,000 ns fires before a message at 5,000, while one at 5,000
        /// waits, because ties go to the message. Each fired timer first advances the clock to its
        /// own time. Every branch ends by removing the original entry; rescheduled timers have
        /// already been queued again as new entries.
        /// </summary>
        private void ProcessTimerTasks()
        {
            FIFOEntry task = null;
            while (_scheduledTimers.Count > 0 && _inboundMessages.Count>0)
            {
                task = _scheduledTimers.Peek();
                FIFOEntry nextOrder = _inboundMessages.Peek();

                TimestampedData<IInstrument> taskOrder = task.Entry;
                TimestampedData<IInstrument> inboundOrder = nextOrder.Entry;

                if (taskOrder.timestamp >= inboundOrder.timestamp)
                {
                    break;
                }

                if (taskOrder.data is AgentTimerTask agentTimerTask)
                {
                    if (!agentTimerTask.IsCancelled())
                    {
                        // Despite the name, this holds the current simulated time in nanoseconds.
                        long internalTimestampMillis = GetInternalTimestamp();
                        long timeDiff = inboundOrder.timestamp - internalTimestampMillis;
                        if (timeDiff > Time.MillisecToNanosec(_realTimePlayback.maxDiffForSleepMs))
                        {
                            // Gap too large: the timer is queued again at the message's time and
                            // its old entry removed. On the next pass the timestamps tie, so the
                            // loop breaks and the message is processed first.
                            ScheduleTimer(agentTimerTask, inboundOrder.timestamp);
                            _scheduledTimers.Remove(task);
                            continue;
                        }

                        // The clock moves forward to the timer's time, so the task and the agent
                        // events that follow see that time.
                        SetInternalTimestamp(taskOrder.timestamp);
                        SleepMES(taskOrder.timestamp - internalTimestampMillis);
                        agentTimerTask.Run(taskOrder.timestamp);
                        agentTimerTask.Agent.ProcessAgentEvents();

                        // Periodic timers repeat DelayMs after the current time: at 1,000,000,000
                        // ns with DelayMs 250, the next firing is at 1,250,000,000. One-shot
                        // timers are cancelled.
                        if (agentTimerTask.Periodic)
                        {
                            ScheduleTimer(agentTimerTask, GetInternalTimestamp() + Time.MillisecToNanosec(agentTimerTask.DelayMs));
                        }
                        else
                        {
                            agentTimerTask.Cancel();
                        }
                    }
                }

                else if (taskOrder.data is MarketTimerTask marketTimerTask)
                {
                    long internalTimestampMillis = GetInternalTimestamp();
                    long timeDiff = inboundOrder.timestamp - internalTimestampMillis;
                    if (timeDiff > Time.MillisecToNanosec(_realTimePlayback.maxDiffForSleepMs))
                    {
                        ScheduleTimer(marketTimerTask, inboundOrder.timestamp);
                        _scheduledTimers.Remove(task);
                        continue;
                    }

                    SetInternalTimestamp(taskOrder.timestamp);
                    SleepMES(taskOrder.timestamp - internalTimestampMillis);
                    marketTimerTask.Run();

                    // Market timer tasks are always queued again after each run, using their
                    // DelayMs.
                    ScheduleTimer(marketTimerTask, GetInternalTimestamp() + Time.MillisecToNanosec(marketTimerTask.DelayMs));
                }
                else if (taskOrder.data is MarketOrderTimerTask marketOrderTimerTask)
                {
                    long internalTimestampMillis = GetInternalTimestamp();
                    long timeDiff = inboundOrder.timestamp - internalTimestampMillis;
                    if (timeDiff > Time.MillisecToNanosec(_realTimePlayback.maxDiffForSleepMs))
                    {
                        ScheduleTimer(marketOrderTimerTask, inboundOrder.timestamp);
                        _scheduledTimers.Remove(task);
                        continue;
                    }

                    SetInternalTimestamp(taskOrder.timestamp);
                    SleepMES(taskOrder.timestamp - internalTimestampMillis);
                    // Market order timers run once and are not rescheduled.
                    marketOrderTimerTask.Run();
                }
                _scheduledTimers.Remove(task);
            }
        }

        /// <summary>
        /// Dispatches one dequeued item by payload type; the first match handles it and returns.
        /// Responses are tested before orders, and a VirtualOrderSingle is excluded from the
        /// response path, so it is matched as an order.
        /// </summary>
        private void ProcessTimestampedData(TimestampedData<IInstrument> td)
        {
            if (!this.IsLiveDataSource())
            {
                // The item's timestamp is replaced by the clock after advancing: with the clock at
                // 10,000 and an item at 8,000, the clock stays at 10,000 and the item is handled
                // as 10,000.
                td.timestamp = SetInternalTimestamp(td.timestamp);
            }
            _processedMessagesLastTimestamp = td.timestamp;

            // A response goes back to the processor named as its Sender; it is dropped when there
            // is none.
            if (td.data is IOrderResponse response && td.data is not VirtualOrderSingle)
            {
                IOrderResponseProcessor oRP = response.Sender;
                if (oRP != null)
                {
                    oRP.ProcessOrderResponse(response);
                }
                return;
            }

            // Orders are queued on the matching engine of their instrument, which is created on
            // first use.
            if (td.data is IOrder)
            {
                ProcessInboundIOrder(td);
                return;
            }
            //Agent-specific data to be processed is captured, Agent Market Data
            if (td.data is AgentMarketData agentStr)
            {
                if (agentStr._td.data is IOrderBook)
                {
                    Process(((IOrderBook)agentStr._td.data), agentStr._td.Key, td.timestamp, agentStr._agent);
                }
                else if (agentStr._td.data is ITimeAndSales)
                {
                    Process(((ITimeAndSales)agentStr._td.data), agentStr._td.Key, td.timestamp, agentStr._agent);
                }
                else
                {
                    throw new Exception("UNHANDLED AGENT-SPECIFIC DATA TYPE");
                }
                return;
            }
            // Market-wide copies of engine output made by WrapMarketData. Books are also offered
            // to the book logger, and agent events are processed after each one. Other inner types
            // are ignored.
            if (td.data is GeneratedMarketData generatedMarketData)
            {
                object tddata = generatedMarketData._td.data;
                if (tddata is IOrderBook)
                {
                    Process(((IOrderBook)generatedMarketData._td.data), generatedMarketData._td.Key, td.timestamp, _config.ApplyAgentLatency);
                    ProcessVBLogger((IOrderBook)generatedMarketData._td.data, generatedMarketData._td.Key, td.timestamp);
                    ProcessAllAgentEvents();

                }
                else if (tddata is ITimeAndSales)
                {
                    Process((ITimeAndSales)generatedMarketData._td.data, generatedMarketData._td.Key, td.timestamp, _config.ApplyAgentLatency);
                    ProcessAllAgentEvents();
                }
                else if (tddata is AMMarketEvent aMMarketEvent)
                {
                    Process(((AMMarketEvent)generatedMarketData._td.data), generatedMarketData._td.Key, td.timestamp);
                    ProcessAllAgentEvents();
                }
                return;
            }
            // Raw replayed data: fast mode injects books, trades and events straight into a
            // MatchingEngineFast (the cast needs fast-mode engines); otherwise they go to the tick
            // replay market.
            if (td.data is IOrderBook tdBook)
            {
                if (this._fastMode)
                {
                    MatchingEngineFast mef = (MatchingEngineFast)GetMatchingEngine(td.Key, true);
                    mef.InjectMD(tdBook);
                }
                else
                {
                    GetTickReplayMarket().ProcessMDEvent(td.timestamp, td.Key, tdBook);
                }
                return;
            }
            if (td.data is ITimeAndSales tdTrade)
            {
                if (_fastMode)
                {
                    MatchingEngineFast mef = (MatchingEngineFast)GetMatchingEngine(td.Key, true);
                    mef.InjectMD(tdTrade);
                }
                else
                {
                    GetTickReplayMarket().ProcessMDEvent(td.timestamp, td.Key, tdTrade);
                }
                return;
            }
            if (td.data is AMMarketEvent mEvent)
            {
                if (_fastMode)
                {
                    MatchingEngineFast mef =
                        (MatchingEngineFast)GetMatchingEngine(td.Key, true);
                    mef.InjectMD(mEvent);
                }
                else
                {
                    GetTickReplayMarket().ProcessMDEvent(td.timestamp, td.Key, mEvent);
                }
                return;
            }
            // Instrument definitions count only when a Symbol is set; the instrument is bound to
            // this market, MarketID is stored on its fungible asset cast to int, and every
            // listening agent then processes events.
            if (td.data is IInstrument instrument)
            {
                if (instrument.Symbol != null)
                {
                    instrument.Market = this;
                    instrument.FungibleAsset.MatchingMarketID = (int)MarketID;
                    Process(instrument);
                    ProcessAllAgentEventsForAllRunningAgents();
                }
            }
        }

        public ITickReplayMarket GetTickReplayMarket()
        {
            return _tickReplayMarket;
        }

        /// <summary>
        /// Queues a task at an absolute nanosecond time; agent timers also record their fire time
        /// in milliseconds, for example 1,250,000,000 ns becomes 1250 ms.
        /// </summary>
        private void ScheduleTimer(IRunnable timerTask, long timestamp)
        {
            FIFOEntry taskFifo = new FIFOEntry(new TimestampedData<IInstrument>(timerTask, timestamp), false);
            _scheduledTimers.Enqueue(taskFifo);
            if (timerTask is AgentTimerTask)
            {
                ((AgentTimerTask)timerTask).SetFutureFireTime(Time.NanoToMillisec(timestamp));
            }
        }

        private void ProcessInboundIOrder(TimestampedData<IInstrument> td)
        {
            IInstrument key = ((IOrder)td.data).Instrument;
            IMatchingEngine of = GetMatchingEngine(key);
            of.Enqueue(td);
        }

        protected IMatchingEngine GetMatchingEngine(IInstrument instr)
        {
            return GetMatchingEngine(instr, false);
        }

        /// <summary>
        /// Creates an engine on first request: fast FIFO in fast mode, otherwise a FIFO engine with
        /// the config's logging flag. The mode at creation time decides the engine type for that
        /// instrument from then on.
        /// </summary>
        private IMatchingEngine GetMatchingEngine(IInstrument instr, bool switchToMESInst)
        {
            IMatchingEngine val;
            if (!_matchingEngineMap.TryGetValue(instr, out val))
            {
                if (_fastMode)
                {

                    val = new MatchingEngineFastFIFO(this, new MatchingEngineFastConfig(instr, GetPiqExponent(instr)));
                }
                else
                {
                    val = new MatchingEngineFIFO(this, new MatchingEngineConfig(instr, _config.LogMatchingEngine));
                }
                
                _matchingEngineMap.Add(instr, val);
                val = _matchingEngineMap[instr];
            }
            return val;
        }

        /// <summary>
        /// A second call returns at once because LoggedIn() is already false. Order matters: new
        /// data is refused, the queues drain, the buffers flush, replay stops, and then an
        /// agent-event marker is queued and drained. _loggedIn goes false only at the end, because
        /// Run stops draining once it is false, and AwaitEmptyQueues would otherwise never see
        /// empty queues.
        /// </summary>
        public override void Shutdown()
        {
            if (!(this.LoggedIn()))
            {
                return;
            }
            _running = false;
            MarketState = MarketStateEnum.CLOSED;
            AwaitEmptyQueues();


            if (!_isRawMdMode)
            {
                foreach (IInstrument instrument in _inboundDataMap.Keys)
                {
                    CloseInboundMarketDataQueue(instrument);
                }
            }

            if (_tickReplayMarket != null)
            {
                _tickReplayMarket.Shutdown();
            }

            MarketState = MarketStateEnum.OCLOSED;

            EnqueueProcessAllStrategyEventsForAllRunningStrategies();
            AwaitEmptyQueues();

            _isStarted = false;

            //This should be the last statement  after all events are flushed out
            _loggedIn = false;
            ProcessLogout();
        }

        private void EnqueueProcessAllStrategyEventsForAllRunningStrategies()
        {
            // The null payload with timestamp 0 is recognised by Run as the run-all-agent-events
            // marker.
            AddInboundMessage(new TimestampedData<IInstrument>(null, 0));
        }

        /// <summary>
        /// Entry point for engine output. Responses are stamped from the base time plus
        /// order-to-agent latency, which is skipped when the tick replay market sent them, and are
        /// queued without jitter. Books, trades, events and session high/low go through
        /// WrapMarketData. Other types are ignored.
        /// </summary>
        public void EnqueueOutboundEvent(Object data, IInstrument instrument)
        {
            if (data is IOrderResponse eiicOut)
            {
                // Base time: for a live source the timestamp of the last processed message,
                // otherwise the simulated clock.
                long timestampCopy = IsLiveDataSource() ? this._processedMessagesLastTimestamp : GetInternalTimestamp();

                if (eiicOut.Sender is not ITickReplayMarket)
                {
                    timestampCopy += ApplyLatency_OrderToAgent(eiicOut);
                }
                TimestampedData<IInstrument> tst = new TimestampedData<IInstrument>(data, instrument, timestampCopy);
                AddInboundMessage(tst, false);
                return;
            }
            if (data is IOrderBook || data is ITimeAndSales || data is AMMarketEvent || data is ISessionHighLow )
            {
                WrapMarketData(data, instrument);
                return;
            }
        }

        /// <summary>
        /// Fast mode and market events produce one generated copy at the base time. Otherwise
        /// data-to-agent latency is added, and with ApplyAgentLatency each attached agent also gets
        /// its own copy with its extra latency. Example: base 1,000,000, market latency 200 and
        /// agent latency 50 give a generated copy at 1,000,200 and an agent copy at 1,000,250.
        /// </summary>
        private void WrapMarketData(Object data, IInstrument instrument)
        {
            long timestampCopy = IsLiveDataSource() ? this._processedMessagesLastTimestamp : GetInternalTimestamp();
            if (_fastMode || data is AMMarketEvent)
            {
                TimestampedData<IInstrument> td = new TimestampedData<IInstrument>(data, instrument, timestampCopy);
                this.EnqueueInboundEvent(new GeneratedMarketData(td));
            }
            else
            {
                timestampCopy += ApplyLatency_DataToAgent(instrument);
                TimestampedData<IInstrument> td = new TimestampedData<IInstrument>(data, instrument, timestampCopy);
                EnqueueInboundEvent(new GeneratedMarketData(td));

                if (_config.ApplyAgentLatency)
                {
                    foreach (IAgent<IAgentConfig> agent in _attachedAgents)
                    {
                        TimestampedData<IInstrument> atd = new TimestampedData<IInstrument>(data, instrument, timestampCopy + (agent.AgentConfig.LatencySettings?.DataToAgentNanos() ?? 0));
                        EnqueueInboundEvent(new AgentMarketData(atd, agent));
                    }
                }

            }

        }

        /// <summary>
        /// Plain new orders become a VirtualOrderSingle with a fresh order ID. Agent orders get
        /// order-from-agent latency and, if JitterIncomingOrders is set, jitter; session events
        /// from tick replay get neither.
        /// </summary>
        private void EnqueueInboundEvent(IOrder order, bool isTickReplaySessionEvent)
        {
            if (order is NewOrderSingle && order is not VirtualOrderSingle)
            {
                order = GenerateVirtualOrderSingle(order);
            }

            long timestampCopy = IsLiveDataSource() ? this._processedMessagesLastTimestamp : GetInternalTimestamp();
            if (!isTickReplaySessionEvent)
            {
                timestampCopy += ApplyLatency_OrderFromAgent(order);
            }

            TimestampedData<IInstrument> tst = new TimestampedData<IInstrument>(order, order.Instrument, timestampCopy);
            this.AddInboundMessage(tst, !isTickReplaySessionEvent && _config.JitterIncomingOrders);
        }

        /// <summary>
        /// Every order in the batch is replaced by a new VirtualOrderSingle, so each must be a
        /// NewOrderSingle or the cast throws. The batch is then queued as one order, and a batch
        /// sent by the tick replay market skips latency and jitter.
        /// </summary>
        public void EnqueueInboundEvent(IOrderBatch orderBatch)
        {
            List<IOrder> virtualOrderSingles = orderBatch.VirtualOrderSingles;
            List<IOrder> newVirtualSingles = new(virtualOrderSingles.Count);
            foreach (IOrder virtualSingle in virtualOrderSingles)
            {
                newVirtualSingles.Add(GenerateVirtualOrderSingle(virtualSingle));
            }

            orderBatch.VirtualOrderSingles = newVirtualSingles;
            EnqueueInboundEvent(orderBatch, orderBatch.Sender is ITickReplayMarket);
        }

        private VirtualOrderSingle GenerateVirtualOrderSingle(IOrder order)
        {
            return new VirtualOrderSingle((NewOrderSingle)order) { OrderID = GetNextOrderId() };
        }

        /// <summary>
        /// The definition is both payload and key, stamped at the current simulated time.
        /// </summary>
        public void ProcessMDEvent(IInstrument securityDefinition)
        {
            TimestampedData<IInstrument> securityTimestamped = new TimestampedData<IInstrument>(securityDefinition, securityDefinition, GetInternalTimestamp());
            ProcessMDEvent(securityTimestamped);
        }

        public void ProcessMDEvent(long timestamp, IInstrument instrument, IOrderBook book)
        {
            this.ProcessMDEvent(new TimestampedData<IInstrument>(book, instrument, timestamp));
        }

        public void ProcessMDEvent(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales)
        {
            this.ProcessMDEvent(new TimestampedData<IInstrument>(timeAndSales, instrument, timestamp));
        }

        public void ProcessMDEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent)
        {
            this.ProcessMDEvent(new TimestampedData<IInstrument>(mEvent, instrument, timestamp));
        }

        //this is ONLY used when an external source commands the MatchingEngineMarket
        public void ProcessExternalMDEvent(TimestampedData<IInstrument> md)
        {
            ProcessMDEvent(md);
        }

        /// <summary>
        /// Drops data unless the market is running (after Init and before Shutdown). The item's
        /// timestamp is overwritten so stamps strictly increase: after 500, an item at 500 becomes
        /// 501, a following item at 400 becomes 502, and one at 1000 stays 1000.
        /// </summary>
        private void ProcessMDEvent(TimestampedData<IInstrument> md)
        {
            if (!_running)
            {
                return;
            }

            _inboundMDLastTimestamp = Math.Max(_inboundMDLastTimestamp + 1, md.timestamp);
            md.timestamp = _inboundMDLastTimestamp;

            SetInboundMDLastData(md);
            _inboundMD.Enqueue(md);
        }

        /// <summary>
        /// Sums market latency (when ApplyMarketLatency is set), the originating agent's latency if
        /// that agent is known and has settings, and the instrument's latency: 100 + 20 + 5 gives
        /// 125 ns. An unknown agent adds nothing.
        /// </summary>
        private long ApplyLatency_OrderFromAgent(IOrder order)
        {
            long timestamp = 0;

            //this might be a misnomer, but the latency equation is as folows agentFromMarketTime + agentOrderGenTime + orderToMarketTime
            if (_config.ApplyMarketLatency)
            {
                timestamp += _config.LatencySettings.OrderFromAgentNanos();
            }

            IAgent<IAgentConfig> a = null;
            if (NameToAgentMap.TryGetValue(order.OriginatingAgent, out a))
            {
                if (a.AgentConfig.LatencySettings != null)
                {
                    timestamp += a.AgentConfig.LatencySettings.OrderFromAgentNanos();
                }
            }

            if (order.Instrument.InstLatency != null)
            {
                timestamp += order.Instrument.InstLatency.OrderFromAgentNanos();
            }

            return timestamp;
        }

        /// <summary>
        /// Sums market, instrument and originating-agent latency. It throws when the response is
        /// neither an execution report nor a cancel reject, or when it names no agent or an unknown
        /// one.
        /// </summary>
        private long ApplyLatency_OrderToAgent(IOrderResponse response)
        {
            long timestamp = 0;

            //this might be a misnomer, but the latency equation is as folows agentFromMarketTime + agentOrderGenTime + orderToMarketTime
            if (_config.ApplyMarketLatency)
            {
                timestamp += _config.LatencySettings.OrderToAgentNanos();
            }
            if (response.Instrument.InstLatency != null)
            {
                timestamp += response.Instrument.InstLatency.OrderToAgentNanos();
            }

            string originatingAgent = null;
            if (response is IExecutionReport IOER)
            {
                originatingAgent = IOER.OriginatingAgent;
            }
            else if (response is ICancelReject CR)
            {
                originatingAgent = CR.OriginatingAgent;
            }

            if (originatingAgent == null)
            {
                throw new Exception("Originating Agent Not Found " + originatingAgent);
            }

            if (NameToAgentMap.TryGetValue(originatingAgent, out var agent))
            {
                if (agent.AgentConfig.LatencySettings != null)
                {
                    timestamp += agent.AgentConfig.LatencySettings.OrderToAgentNanos();
                }
            }
            else
            {
                throw new Exception("Agent Not Found " + originatingAgent);
            }

            return timestamp;
        }

        /// <summary>
        /// Market and instrument latency only; per-agent data latency is added separately in
        /// WrapMarketData.
        /// </summary>
        private long ApplyLatency_DataToAgent(IInstrument instrument)
        {
            long timestamp = 0;

            //this might be a misnomer, but the latency equation is as folows agentFromMarketTime + agentOrderGenTime + orderToMarketTime
            if (_config.ApplyMarketLatency)
            {
                timestamp += _config.LatencySettings.DataToAgentNanos();
            }
            if (instrument.InstLatency != null)
            {
                timestamp += instrument.InstLatency.DataToAgentNanos();
            }

            return timestamp;
        }

        /// <summary>
        /// Raw mode off only. It polls once a second until the handoff queue is empty, so Run has
        /// moved everything into the buffers, then closes the buffer and flushes what remains. A
        /// buffer is created if the instrument had none.
        /// </summary>
        public void CloseInboundMarketDataQueue(IInstrument instrument)
        {
            if (!this._isRawMdMode)
            {
                InboundMarketDataQueue idq = GetInboundMarketDataQueue(instrument);
                if (idq.IsQueueOpen())
                {
                    while (true)
                    {
                        if (!_inboundMD.TryPeek(out TimestampedData<IInstrument> td))
                        {
                            break;
                        }
                        #pragma warning disable CS0168 // Variable is declared but never used
                        try
                        {
                            Thread.Sleep(1000);
                        }
                        catch (Exception ie)
                        {
                            
                        }
                        #pragma warning restore CS0168 // Variable is declared but never used
                    }
                    idq.CloseQueue();
                }
            }
        }

        /// <summary>
        /// The outer entry copies the inner key and timestamp, so it is ordered by the
        /// already-latency-adjusted time; ProcessTimestampedData unwraps it.
        /// </summary>
        private void EnqueueInboundEvent(GeneratedMarketData gmd)
        {
            TimestampedData<IInstrument> tst = new TimestampedData<IInstrument>(gmd,
                gmd._td.Key, gmd._td.timestamp);
            AddInboundMessage(tst);
        }

        private void EnqueueInboundEvent(AgentMarketData amd)
        {
            TimestampedData<IInstrument> tst = new TimestampedData<IInstrument>(amd,
                amd._td.Key, amd._td.timestamp);
            AddInboundMessage(tst);
        }

        /// <summary>
        /// Handles execution reports and cancel rejects, then processes agent events; other
        /// response types are ignored.
        /// </summary>
        public void ProcessOrderResponse(IOrderResponse orderResponse)
        {
            if (orderResponse is IExecutionReport er)
            {
                Process(er);
                ProcessAllAgentEvents();
            }else if(orderResponse is ICancelReject cr)
            {
                Process(cr);
                ProcessAllAgentEvents();
            }
        }
        /// <summary>
        /// Does nothing for an instrument that has no engine yet; exceptions are printed and
        /// rethrown.
        /// </summary>
        public void PublishOrderBook(IInstrument instrument)
        {
            try
            {
                if (_matchingEngineMap.TryGetValue(instrument, out IMatchingEngine oF))
                {
                    oF.PublishOrderBook();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                throw;
            }
        }

        public ITickReplayMarket TickReplayMarket { get => _tickReplayMarket; set => _tickReplayMarket = value; }
        public long MarketID { get => _simulationID; set => _simulationID = value; }

        /// <summary>
        /// Counts the handoff and main queues only; buffered data and timers are not included.
        /// AwaitEmptyQueues polls this.
        /// </summary>
        public int GetInboundMsgQueueSize()
        {
            return _inboundMD.Count + (int)_inboundMessages.Count;
        }

        public void Logon()
        {
            ProcessLogon();
        }

        public void SetLiveDataSource(bool isLiveData)
        {
            _realTimePlayback.isLiveDataSource = isLiveData;
            IsLiveDataSource();
        }

        public bool IsLiveDataSource()
        {
            return _realTimePlayback.isLiveDataSource;
        }

        /// <summary>
        /// Relative scheduling: a delay in ms is turned into ns and added to the clock, so 500 ms
        /// at 2,000,000,000 ns fires at 2,500,000,000.
        /// </summary>
        public void ScheduleTimerEvent(IAgentTimerTask timerTask)
        {
            ScheduleTimer(timerTask, GetInternalTimestamp() + Time.MillisecToNanosec(timerTask.DelayMs));
        }

        public void SchedulePeriodicMarketTimerEvent(IMarketTimerTask task, long periodicity)
        {
            ScheduleTimer(task, GetInternalTimestamp() + Time.MillisecToNanosec(periodicity));
        }

        public void ScheduleMarketOrderTimerEvent(IMarketOrderTimerTask task, long delayMs)
        {
            ScheduleTimer(task, GetInternalTimestamp() + Time.MillisecToNanosec(delayMs));
        }

        /// <summary>
        /// Requires TickReplayMarket to be set; passes each instrument it knows to the tick player.
        /// </summary>
        public void AttachTickPlayer(ITickPlayer tickPlayer)
        {
            foreach (IInstrument instrument in _tickReplayMarket.InstrumentMap.Keys)
            {
                tickPlayer.ProcessInboundInstrument(instrument);
            }
        }

        public bool FastMode
        {
            get
            {
                return _fastMode;
            }
        }

        public long GetInboundMsgQueueSizeThrottle()
        {
            return _config.ExternalDataQueueLimit;
        }

        /// <summary>
        /// False when no simulation thread has been created.
        /// </summary>
        public bool IsThereMarketDataLeft
        {
            get
            {
                return _simThread?.IsProcessing ?? false;
            }
        }

        /// <summary>
        /// Refuses to start while an earlier simulation thread is alive. It builds market state
        /// events for every replay instrument over the date range with the given heartbeat,
        /// advances economic-number readers to the start date, then starts the simulation thread.
        /// </summary>
        public bool StartSimulation(DateTimeWithZone startDateTime, DateTimeWithZone endDateTime, List<IMDReader> mdReaders = null, int heartbeatPeriodSecs = 1)
        {
            if (_simThread != null && _simThread.GetThread().IsAlive)
            {
                throw new Exception("Running Simulation Already Exists");
            }
            var keyValuePair = MarketStateMaker.CreateMarketStateEvents(_tickReplayMarket.InstrumentMap.Keys.ToList(), startDateTime, endDateTime, heartbeatPeriodSecs);
            if (mdReaders != null)
            {
                foreach (IMDReader mdReader in mdReaders)
                {
                    if (mdReader is IEconNumReader enmr)
                    {
                        enmr.BurnUntilDate(startDateTime.LocalTime);
                    }
                }
            }
            _simThread = new SimRunningThread(new SimulationRunnable(this, _eventInstrument, keyValuePair.Key, keyValuePair.Value, mdReaders), Name + "-SimRun");
            _simThread.Start();
            return true;
        }

        /// <summary>
        /// Waits 100 ms, then polls every 100 ms until both queues are empty. With raw mode off it
        /// releases every buffered book and event and gives Run 500 ms to handle them. Exceptions
        /// are swallowed.
        /// </summary>
        private void AwaitEmptyQueues()
        {
            #pragma warning disable CS0168 // Variable is declared but never used
            try
            {
                // Guard without any data
                Thread.Sleep(100);

                //Sleeping to ensure that the queues are really all flushed out 
                int i = 0;
                while (GetInboundMsgQueueSize() > 0)
                {
                    i++;
                    Thread.Sleep(100);
                }

                if (!_isRawMdMode)
                {
                    CleanInboundMarketDataQueues(Int64.MaxValue);
                    Thread.Sleep(500);
                }
            }
            catch (Exception ie)
            {
                
            }
            #pragma warning restore CS0168 // Variable is declared but never used
        }

        /// <summary>
        /// A non-empty batch is stamped with the instrument's last trading status and queued; the
        /// batch is cleared either way, so an empty one is discarded.
        /// </summary>
        protected void SendBatch()
        {
            if (_currentBatch != null)
            {
                if (!_currentBatch.IsEmpty())
                {
                    _currentBatch.SecurityTradingStatus = _tickReplayMarket.LastTradingStatus(_currentBatch.Instrument);
                    EnqueueInboundEvent(_currentBatch);
                }
                _currentBatch = null;
            }
        }

        /// <summary>
        /// A new batch is created with OrderBookMaxSize 10. An already open batch is reused with
        /// only its instrument changed; the source name it was created with stays.
        /// </summary>
        protected void OpenBatch(IInstrument instrument, IAgent<IAgentConfig> source)
        {
            if (_currentBatch == null)
            {
                _currentBatch = new OrderBatch(instrument, source.Name);
                _currentBatch.Sender = this;
                _currentBatch.OrderBookMaxSize = 10;
            }
            else
            {
                _currentBatch.Instrument = instrument;
            }
        }

        /// <summary>
        /// With useBatch, any NewOrderImpl, ReplaceOrderImpl or CancelOrderImpl call made during
        /// the base call is collected and sent as one batch afterwards.
        /// </summary>
        public override void SetPassiveOrders(IAgent<IAgentConfig> source, IInstrument instrument, AMPassiveOrders newPassiveOrders, bool useBatch)
        {
            if (useBatch)
            {
                OpenBatch(instrument, source);
            }
            base.SetPassiveOrders(source, instrument, newPassiveOrders, useBatch);

            if (useBatch)
            {
                SendBatch();
            }
        }

        /// <summary>
        /// Events are written straight into _currentBatch, so with useBatch false a batch must
        /// already be open.
        /// </summary>
        public override void SetMarketEvents(IAgent<IAgentConfig> source, IInstrument instrument, List<AMMarketEvent> marketEvents, bool useBatch)
        {
            if (useBatch)
            {
                OpenBatch(instrument, source);
            }

            foreach (AMMarketEvent mEvent in marketEvents)
            {
                _currentBatch.AddMarketEvent(mEvent);
            }

            if (useBatch)
            {
                SendBatch();
            }
        }

        public override void RequestMarketData(IMarketDataRequest mdr)
        {

        }

        /// <summary>
        /// Sender is set to this market first; the order then joins the open batch or is queued
        /// with agent latency.
        /// </summary>
        public override void NewOrderImpl(INewOrderSingle nos)
        {
            nos.Sender = this;
            if (_currentBatch != null)
            {
                this._currentBatch.AddNewOrder(nos);
                return;
            }
            EnqueueInboundEvent(nos, false);
        }

        public override void ReplaceOrderImpl(IOrderReplace or)
        {
            or.Sender = this;
            if (_currentBatch != null)
            {
                _currentBatch.AddOrderReplace(or);
                return;
            }
            EnqueueInboundEvent(or, false);
        }

        public override void CancelOrderImpl(IOrderCancel oc)
        {
            oc.Sender = this;
            if (_currentBatch != null)
            {
                _currentBatch.AddOrderCancel(oc);
                return;
            }
            EnqueueInboundEvent(oc, false);
        }

        /// <summary>
        /// Queued under the lock because agent threads and the market thread both add messages; the
        /// highest timestamp seen is also tracked.
        /// </summary>
        private void AddInboundMessage(TimestampedData<IInstrument> td, bool applyJitter = false)
        {
            lock (_inboundMDLocker)
            {
                _inboundMessages.Enqueue(new FIFOEntry(td, applyJitter));
                _inboundMessagesLastTimestamp = Math.Max(td.timestamp, _inboundMessagesLastTimestamp);
            }
        }

        private void UpdateLatencySettings()
        {
        }

    
        private void UpdateAuditTrail()
        {
        }

        /// <summary>
        /// Only running agents that listen to this MarketID process their events.
        /// </summary>
        private void ProcessAllAgentEventsForAllRunningAgents()
        {
            foreach (AgentThread agentThreads in AgentConfigManager.Instance.GetRunningAgents())
            {
                if (agentThreads.Agent.IsStrategyListeningToSimulationId(MarketID))
                {
                    agentThreads.Agent.ProcessAgentEvents();
                }
            }
        }

        /// <summary>
        /// Locks the dictionary while iterating; each buffer releases books and events older than
        /// the cutoff by more than 50 ms.
        /// </summary>
        private void CleanInboundMarketDataQueues(long timestamp)
        {
            if (!_isRawMdMode)
            {
                lock (_inboundDataMap)
                {
                    foreach (InboundMarketDataQueue idq in _inboundDataMap.Values)
                    {
                        idq.CleanBookQueue(timestamp);
                    }
                }
            }
        }
        /// <summary>
        /// Per-instrument buffer of books, trades and market events in separate priority queues.
        /// Trades are compared with the surrounding books to decide whether a trade goes into the
        /// main queue before or after a book; books and events are otherwise held until they are 50
        /// ms older than the cutoff.
        /// </summary>
        class InboundMarketDataQueue
        {
            MatchingEngineMarket _mem;
            IInstrument _instr;
            double _instrTickSize;
            long _tradeMaxDelayNanos;
            bool _queueOpen = true;
            Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>> _bookQueue;
            Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>> _tradeQueue;
            Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>> _mEventQueue;

            public InboundMarketDataQueue(MatchingEngineMarket mem, IInstrument instr)
            {
                _mem = mem;
                _instr = instr;
                _instrTickSize = instr.TickSize;
                _bookQueue = new Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>>(1000);
                _tradeQueue = new Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>>(1000);
                _mEventQueue = new Medallion.Collections.PriorityQueue<TimestampedData<IInstrument>>(1000);
                // 0.05 s, that is 50,000,000 ns.
                _tradeMaxDelayNanos = Time.SecToNanosec(0.05);
            }

            /// <summary>
            /// For each waiting trade, walks the buffered books in order and releases books until
            /// it finds where the trade belongs. The trade is released once it is placed; if the
            /// walk empties the book queue without placing it, it is released alone.
            /// </summary>
            void ProcessQueues(long timestamp)
            {
                bool tradeWasProcessed;
                while (_tradeQueue.Count > 0)
                {
                    TimestampedData<IInstrument> tradeTD = _tradeQueue.Dequeue();
                    ITimeAndSales trade = (ITimeAndSales)tradeTD.data;
                    tradeWasProcessed = false;
                    TimestampedData<IInstrument> prevBookTD;
                    TimestampedData<IInstrument> bookTD;
                    while (_bookQueue.Count > 0)
                    {
                        bookTD = _bookQueue.Dequeue();
                        IOrderBook book = (IOrderBook)bookTD.data;
                        // Despite its name, this is the book after the current one in the queue,
                        // or null when the current one is the last.
                        prevBookTD = _bookQueue.Count > 0 ? _bookQueue.Peek() : null;
                        double tradePosPrevBook = GetTradeToBookPos(trade, book);
                        // A crossed or locked book puts the trade ahead of it.
                        if (book.IsCrossedOrLocked())
                        {
                            SendTradeBeforeBook(tradeTD, bookTD);
                            tradeWasProcessed = true;
                            break;
                        }
                        // Last book: if the trade is at or through the touch (position 0 or less)
                        // it goes first, otherwise the book goes first and then the trade.
                        if (prevBookTD == null)
                        {
                            if (tradePosPrevBook <= 0)
                            {
                                SendTradeBeforeBook(tradeTD, bookTD);
                                tradeWasProcessed = true;
                                break;
                            }
                            SendInboundMDEventToMES(bookTD);
                            SendInboundMDEventToMES(tradeTD);
                            tradeWasProcessed = true;
                            break;
                        }
                        IOrderBook prevBook = (IOrderBook)prevBookTD.data;
                        double tradePosCurBook = GetTradeToBookPos(trade, prevBook);
                        // The book is released alone and the walk continues when the position
                        // against the current book is 0 or less, the position against the next
                        // book is exactly 1, or it rises without reaching 1. For example 0.2 then
                        // 0.5 releases the book, while 0.8 then 0.3 puts the trade ahead of the
                        // current book.
                        if (tradePosPrevBook <= 0 || tradePosCurBook == 1 ||
                            (tradePosPrevBook <= tradePosCurBook && tradePosCurBook < 1))
                        {
                            SendInboundMDEventToMES(bookTD);
                        }
                        else
                        {
                            SendTradeBeforeBook(tradeTD, bookTD);
                            tradeWasProcessed = true;
                            break;
                        }
                    }
                    if (!tradeWasProcessed && _bookQueue.Count == 0)
                    {
                        SendInboundMDEventToMES(tradeTD);
                    }
                }
            }

            /// <summary>
            /// The cutoff becomes the earliest waiting trade's timestamp when trades are buffered.
            /// With a cutoff of 200,000,000 ns, a book at 120,000,000 (80 ms older) is released and
            /// one at 160,000,000 (40 ms) is kept. Exceptions are swallowed.
            /// </summary>
            public void CleanBookQueue(long timestamp)
            {
                #pragma warning disable CS0168 // Variable is declared but never used
                if(_bookQueue.Count == 0 && _mEventQueue.Count == 0)
                {
                    return;
                }

                try
                {
                    if (_tradeQueue.Count > 0)
                    {
                        timestamp = _tradeQueue.Peek().timestamp;
                    }

                    while (_bookQueue.Count > 0 && timestamp - _bookQueue.Peek().timestamp > _tradeMaxDelayNanos)
                    {
                        SendInboundMDEventToMES(_bookQueue.Dequeue());
                    }

                    while (_mEventQueue.Count > 0 && timestamp - _mEventQueue.Peek().timestamp > _tradeMaxDelayNanos)
                    {
                        SendInboundMDEventToMES(_mEventQueue.Dequeue());
                    }

                }
                catch (Exception e)
                {
                }
                #pragma warning restore CS0168 // Variable is declared but never used
            }

            /// <summary>
            /// Buy trades are measured up from the bid and sell trades down from the ask, divided
            /// by the spread; a zero spread uses the tick size, and a missing side gives 0.5. With
            /// bid 100 and ask 101: a buy at 101 gives 1, a buy at 100.5 gives 0.5, a sell at 101
            /// gives 0.
            /// </summary>
            double GetTradeToBookPos(ITimeAndSales trade, IOrderBook book)
            {
                double priceDelta = .5;
                IBookEntry bestBid = book.BestBid;
                IBookEntry bestAsk = book.BestAsk;
                if (bestBid != null && bestAsk != null)
                {
                    if (trade.Side == SideEnum.BUY)
                    {
                        priceDelta = trade.Price - bestBid.Price;
                    }
                    else
                    {
                        priceDelta = bestAsk.Price - trade.Price;
                    }

                    var spreadTicks = bestAsk.Price - bestBid.Price;
                    if (spreadTicks.Equals(0))
                    {
                        spreadTicks = _instrTickSize;
                    }

                    priceDelta = priceDelta / spreadTicks;
                }
                return priceDelta;
            }

            void SendTradeBeforeBook(TimestampedData<IInstrument> trade, TimestampedData<IInstrument> book)
            {
                // The trade is restamped 1000 ns before the book so it sorts ahead of it: a book
                // at 5,000,000 puts the trade at 4,999,000.
                trade.timestamp = book.timestamp - 1000;
                SendInboundMDEventToMES(trade);
                SendInboundMDEventToMES(book);
            }

            void SendInboundMDEventToMES(TimestampedData<IInstrument> td)
            {
                _mem.AddInboundMessage(td, false);
            }

            /// <summary>
            /// Dropped once the buffer is closed. Instrument definitions pass straight through, and
            /// other unrecognised types are dropped. Every accepted item triggers an attempt to
            /// place waiting trades.
            /// </summary>
            public void EnqueueMDEvent(TimestampedData<IInstrument> mdEvent)
            {
                if (!_queueOpen)
                {
                    return;
                }
                if (mdEvent.data is IOrderBook)
                {
                    _bookQueue.Enqueue(mdEvent);
                }
                else if (mdEvent.data is ITimeAndSales)
                {
                    _tradeQueue.Enqueue(mdEvent);
                }
                else if (mdEvent.data is AMMarketEvent)
                {
                    _mEventQueue.Enqueue(mdEvent);
                }
                else if (mdEvent.data is IInstrument)
                {
                    SendInboundMDEventToMES(mdEvent);
                }
                ProcessQueues(mdEvent.timestamp);
            }

            public bool IsQueueOpen()
            {
                return _queueOpen;
            }

            /// <summary>
            /// Closes the buffer, then releases all trades, books and events without reordering;
            /// their timestamps alone decide their order in the main queue.
            /// </summary>
            public void CloseQueue()
            {
                _queueOpen = false;
                while (_tradeQueue.Count > 0)
                {
                    SendInboundMDEventToMES(_tradeQueue.Dequeue());
                }

                while (_bookQueue.Count > 0)
                {
                    SendInboundMDEventToMES(_bookQueue.Dequeue());
                }

                while (_mEventQueue.Count > 0)
                {
                    SendInboundMDEventToMES(_mEventQueue.Dequeue());
                }
            }
        }
        /// <summary>
        /// Creates and stores a buffer the first time an instrument is seen.
        /// </summary>
        private InboundMarketDataQueue GetInboundMarketDataQueue(IInstrument instrument)
        {
            if (!_inboundDataMap.TryGetValue(instrument, out InboundMarketDataQueue idq))
            {
                idq = new InboundMarketDataQueue(this, instrument);
                _inboundDataMap.Add(instrument, idq);
            }
            return idq;
        }

        protected long GetInternalTimestamp()
        {
            return GetClock().GetNanoTime();
        }

        /// <summary>
        /// For a non-live source the clock moves only forward: with the clock at 10,000, setting
        /// 8,000 leaves it at 10,000. A live source is not changed. Either way the current time is
        /// returned.
        /// </summary>
        protected long SetInternalTimestamp(long internalTimestamp)
        {
            if (!IsLiveDataSource())
            {
                _clock._internalTimestamp = Math.Max(internalTimestamp, _clock._internalTimestamp);
            }
            return GetInternalTimestamp();
        }

        /// <summary>
        /// Logs nothing unless basic logging is enabled, and logs every book unless throttled.
        /// Throttled: a book logged at 3,200,000,000 ns sets the next allowed time to
        /// 4,200,000,000, so one at 3,900,000,000 is skipped.
        /// </summary>
        protected void ProcessVBLogger(IOrderBook book, IInstrument inst, long timestamp)
        {
            if (!_config.EnableVeryBasicLogging)
            {
                return;
            }
            if (!_config.ThrottleLogger)
            {
                _memLogging.ProcessBookLogging(book, inst, timestamp);
                return;
            }
            if (timestamp >= nextBookNanos)
            {
                _memLogging.ProcessBookLogging(book, inst, timestamp);
                nextBookNanos = timestamp + bookLogNanos;
            }
        }

        private void SleepMES(long timeNs)
        {
        }

        private void SetInboundMDLastData(TimestampedData<IInstrument> inboundMDLastData)
        {
            this._inboundMDLastData = inboundMDLastData;
        }

        /// <summary>
        /// Gives 0.0 for every instrument; the value goes into the fast engine config.
        /// </summary>
        private double GetPiqExponent(IInstrument instrument)
        {
            return 0.0;
        }
    };
}
