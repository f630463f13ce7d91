/*
 * Implements an event-driven trading agent: producers enqueue typed agent events and a dispatcher
 * drains them in batches, updating per-instrument state and calling overridable Process* hooks. In
 * threaded mode Run loops on its own thread until the state becomes STOPPED; otherwise Start,
 * Stop, the AlgoState setter and ProcessAgentEvents process the queue inline on the caller's
 * thread. Per-instrument data (book, passive orders, position) lives in lazily created
 * InstrumentInfo entries, and one Position is shared by every instrument of the same fungible
 * asset. Market orders are tracked by ClOrdID from placement until a completed or failed event
 * removes them. Timers, inter-agent messages and CSV logging of positions and orders build on the
 * same state.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using welvoro.core.com.agent.events;
using welvoro.core.com.agent.interagent;
using welvoro.core.com.agent.managers;
using welvoro.core.com.engine;
using welvoro.core.com.financial.marketdata;
using welvoro.core.com.financial.orders;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market;
using welvoro.logging.com.basic;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.market;
using welvoro.model.com.agent;
using welvoro.model.com.agent.enums;
using welvoro.model.com.agent.events;
using welvoro.model.com.agent.interagent;
using welvoro.model.com.engine;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.enums;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.securities;
using welvoro.model.com.io;
using welvoro.model.com.market;
using welvoro.model.com.market.matching;
using welvoro.model.com.utility;
using System.Text;

namespace welvoro.core.com.agent;

public abstract partial class Agent : IAgent<IAgentConfig>, IRunnable, AMAgentManager
{
    public IInventory Inventory
    {
        get { return _inventory; }
    }
    
    /// <summary>
    /// Overridable hook for MARKET_EVENT events; the default ignores them.
    /// </summary>
    protected virtual void ProcessMarketEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent)
    {
    }

    /// <summary>
    /// Called by the dispatcher for MARKET_STATE_CHANGE events with the event's source market; it
    /// does nothing here.
    /// </summary>
    protected void ProcessMarketStateChange(long timestamp, IMarket market, MarketStateEnum newState)
    {
    }

    protected void ProcessInternalAgentEvent(IAgentEvent agentEvent)
    {
    }

    /// <summary>
    /// Called once per drained batch before any event in it is dispatched, with the first event's
    /// timestamp; a matching Finished call follows with the last event's timestamp.
    /// </summary>
    protected virtual void ProcessAgentEventsStarted(long timestamp)
    {
    }

    protected virtual void ProcessAgentEventsFinished(long timestamp)
    {
    }

    public IHighFrequencyEventProcessor HighFrequencyEventProcessor
    {
        get { return this._highFrequencyEventProcessor; }
        set { this._highFrequencyEventProcessor = value; }
    }

    public IClock Clock
    {
        get { return this._clock;}
        set { this._clock = value;}
    }
    
    /// <summary>
    /// Static lock and counter shared by every Agent instance, so ids are unique process-wide.
    /// </summary>
    private static readonly object _agentLock = new();
    private static int _agentIdx = 0;

    /// <summary>
    /// Returns sequential ids such as "A-0", then "A-1"; the post-increment runs inside the lock,
    /// so two agents constructed concurrently never get the same number.
    /// </summary>
    public static string AssignAgentId()
    {
        lock (_agentLock)
        {
            return "A-" + _agentIdx++;
        }
    }
    
    protected object _thisLocker;
    
    public AgentStateEnum CurrentState
    {
        get { return _currentState; }
        // Setting the state has side effects. STARTED records the start time in milliseconds and
        // asks the engine to send security definitions for this agent's name. STOPPED clears the
        // start time and, unless already halted, forces the algo state to Halted and notifies the
        // engine. Other states only store the value.
        set
        {
            _currentState = value;
            if (_currentState == AgentStateEnum.STARTED)
            {
                _startTime = _clock.GetMilliTime();
                _engine.SendSecurityDefinitions(Name);
            }
            else if (_currentState == AgentStateEnum.STOPPED)
            {
                _startTime = 0;
                // Skipping the notification when already Halted avoids sending a duplicate halt on
                // repeated stops.
                if (_algoState != AlgoStateEnum.Halted)
                {
                    
                    _algoState = AlgoStateEnum.Halted;
                    _engine.SendNotification(new AlgoStateNotification(Name, _algoState));
                }
            }
        }
    }

//AlgoState could be sent by GUI, hence ensuring message is processed by main agent thread if agent is in threaded mode.
    public AlgoStateEnum AlgoState
    {
        get { return _algoState; }
        // The setter queues an ALGO_STATE_CHANGE event carrying the new state and processes it
        // inline when not threaded; the backing field is written after that event has been handled.
        set
        {
            // Any exception from enqueueing or inline processing is printed and swallowed, so the
            // field below is still updated.
            try
            {
                AgentData ad = new AgentData(Name);
                ad.AlgoState = value;
                AgentEvent agentEvent = new AgentEvent(null, _clock.GetNanoTime(),
                    AgentEventTypeEnum.ALGO_STATE_CHANGE, null, ad);

                EnqueueEvent(agentEvent);

                // In threaded mode the event is left for Run's loop; here it is dispatched
                // immediately so non-threaded callers see the hook run before returning.
                if (!_isThreaded)
                {
                    ProcessAgentEvents();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            _algoState = value;
        }
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    /// <summary>
    /// Replaces the queue with a new, empty ConcurrentQueue, so any events still pending are
    /// discarded; Start calls this before enqueueing AGENT_START.
    /// </summary>
    public void SetQueueSize(int queueSize)
    {
        _queue = new ConcurrentQueue<IAgentEvent>();
    }

    public string StrategyId
    {
        get { return _strategyId; }
    }

    public void SetHighFrequencyEventProcessor(IHighFrequencyEventProcessor highFrequencyEventProcessor)
    {
        this._highFrequencyEventProcessor = highFrequencyEventProcessor;
    }

    public IEngine Engine
    {
        set { _engine = value; }
    }

    public bool IsThreaded
    {
        get { return _isThreaded; }
    }

    /// <summary>
    /// Creates the instrument's info on first use and hands its stored passive-orders object to
    /// passiveOrders.CopyTo; nothing is sent to the market until SendPassiveOrders runs.
    /// </summary>
    public void SetPassiveOrders(IInstrument instrument, AMPassiveOrders passiveOrders)
    {
        IInstrumentInfo info = GetInstrumentInfo(instrument);
        passiveOrders.CopyTo(info.PassiveOrders);
    }

    public AMPassiveOrders NewPassiveOrders()
    {
        return new PassiveOrders();
    }


    public bool CoalesceOrderBookUpdates
    {
        get { return _coalesceOrderBookUpdates; }
        set { _coalesceOrderBookUpdates = value; }
    }

    /// <summary>
    /// Matches against the MatchingMarketID captured from the config in Start.
    /// </summary>
    public bool IsStrategyListeningToSimulationId(long simulationId)
    {
        return _simulationID == simulationId;
    }

    public bool AutoDeductFillsFromPassiveOrders
    {
        get { return _autoDeductFillsFromPassiveOrders; }
        set { _autoDeductFillsFromPassiveOrders = value; }
    }

    public virtual IAgentConfig AgentConfig
    {
        get { return _agentConfig; }
        set { _agentConfig = value; }
    }

    /// <summary>
    /// Tears the agent down: unregisters from every instrument's market that is non-null, tells the
    /// engine it stopped, then drops pending events and clears instrument, by-asset and position
    /// maps. Active market orders and timers are left as they are.
    /// </summary>
    protected void StopAgent()
    {
        foreach (IInstrumentInfo info in this._instrumentInfos.Values)
        {
            IInstrument instrument = info.Instrument;
            ((IMarket)instrument.Market)?.UnregisterMarketDataEventListener(this, instrument);
        }

        this._engine.SendNotification(new AgentStateNotification(this.Name, AgentStateEnum.STOPPED));
        this._queue = new ConcurrentQueue<IAgentEvent>();
        _instrumentInfos.Clear();
        _instrumentInfoByAsset.Clear();
        _positionByAsset.Clear();
    }

    protected void SetInProgress(IAgentEvent agentEvent)
    {
        _eventInProgress = agentEvent;
    }

    /// <summary>
    /// Only does work in threaded mode. The loop keeps draining batches until the state reaches
    /// STOPPED; the final call then sees STOPPED and runs StopAgent. The same list is reused across
    /// batches to avoid reallocating it.
    /// </summary>
    public void Run()
    {
        if (_isThreaded)
        {
            List<IAgentEvent> events = new List<IAgentEvent>();
            while (_currentState != AgentStateEnum.STOPPED)
            {
                ProcessAgentEvents(events);
            }

            ProcessAgentEvents(events);
        }
    }

    /// <summary>
    /// Inline entry point for non-threaded agents; returns at once when threaded, since Run owns
    /// the queue then, or when nothing is queued.
    /// </summary>
    public void ProcessAgentEvents()
    {
        if (_isThreaded || (!_isThreaded && _queue.IsEmpty))
        {
            return;
        }

        // The lock keeps two callers on different threads from draining the same queue at once;
        // emptiness is checked again because another caller may have drained it while this one
        // waited.
        lock (_queue)
        {
            if (!_queue.IsEmpty)
            {
                ProcessAgentEvents(new List<IAgentEvent>());
            }
        }

    }

    /// <summary>
    /// Dispatches one batch: the first event is dequeued, then everything else currently queued is
    /// added behind it, and each is routed by type. Events enqueued while the batch runs wait for
    /// the next call. Any exception is printed and rethrown, so the remaining events in the batch
    /// are lost.
    /// </summary>
    private void ProcessAgentEvents(List<IAgentEvent> agentEvents)
    {
        // Once stopped, a call never processes events; it only runs the teardown.
        if (_currentState == AgentStateEnum.STOPPED)
        {
            StopAgent();
            return;
        }

        try
        {
            
            agentEvents.Clear();
            IAgentEvent firstEvent;
            if (!_queue.TryDequeue(out firstEvent))
            {
                return;
            }
            agentEvents.Add(firstEvent!);
            
            _queue.DrainTo(agentEvents); //this removes them from the queue

            var enumerator = agentEvents.GetEnumerator();

            ProcessAgentEventsStarted(firstEvent.Timestamp);

            while (enumerator.MoveNext())
            {
                IAgentEvent agentEvent = enumerator.Current;

                // Records the current event so hooks invoked below can find which event is being
                // handled.
                SetInProgress(agentEvent);
                
                switch (agentEvent.EventType)
                {
                    case AgentEventTypeEnum.SECURITY_DEFINITION:
                        ProcessSecurityDefinition(agentEvent.Timestamp, (IInstrument)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.SECURITY_STATUS:
                        ProcessSecurityStatusChange(agentEvent.Timestamp, agentEvent.Instrument,
                            (ISecurityStatus)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.ORDER_BOOK:
                        // When coalescing is on, ORDER_BOOK events are dropped here and the stored
                        // book is not replaced by this path.
                        if (!CoalesceOrderBookUpdates)
                        {
                            IInstrument instrument = agentEvent.Instrument;
                            var info = GetInstrumentInfo(instrument);
                            info.OrderBook = (IOrderBook)agentEvent.Msg;
                            ProcessBookChange(agentEvent.Timestamp, instrument, info.OrderBook);
                        }

                        break;
                    case AgentEventTypeEnum.TIME_AND_SALES:
                        this.HandleTimeAndSalesEvent(agentEvent);
                        break;
                    case AgentEventTypeEnum.MARKET_EVENT:
                        ProcessMarketEvent(agentEvent.Timestamp, agentEvent.Instrument, (AMMarketEvent)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.SESSION_HIGH_LOW:
                        ProcessSessionHighLow(agentEvent.Timestamp, agentEvent.Instrument,
                            (ISessionHighLow)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.EXECUTION_REPORT:
                        HandleExecutionReportEvent(agentEvent);
                        break;
                    case AgentEventTypeEnum.AGENT_POSITION:
                        IPosition position = (IPosition)agentEvent.Msg;
                        ProcessPositionChange(agentEvent.Timestamp, agentEvent.Instrument.FungibleAsset, position);
                        break;
                    case AgentEventTypeEnum.AUTO_ACK:
                        IExecutionReport ack2 = (IExecutionReport)agentEvent.Msg;
                        // A rejected auto-ack reverses the position change that was applied for it
                        // before the hook sees the ack, so ProcessAutoAck observes the restored
                        // position.
                        if (ack2.ExecType == ExecTypeEnum.REJECTED)
                        {
                            GetInstrumentInfo(ack2.Instrument).Position.UndoChange(ack2);
                        }

                        ProcessAutoAck(ack2);
                        break;
                    case AgentEventTypeEnum.MARKET_ORDER_COMPLETED:
                    {
                        IMarketOrder mOrder = (IMarketOrder)agentEvent.Msg;
                        // Each completed market order must still be in the active map under its
                        // ClOrdID; a missing entry, for example a second completion for the same
                        // order, throws and aborts the batch.
                        if (!_activeMarketOrdersMap.Remove(mOrder.Order.ClOrdID))
                        {
                            throw new Exception("Market Order Not Found " + mOrder.Order.ClOrdID);
                        }

                        ProcessMarketOrderComplete(agentEvent.Timestamp, mOrder);

                        break;
                    }
                    case AgentEventTypeEnum.MARKET_ORDER_FAILED:
                    {
                        IMarketOrder mOrder = (IMarketOrder)agentEvent.Msg;
                        // A failed market order may have no Order at all, in which case there is
                        // no ClOrdID to remove and only the hook runs.
                        if (mOrder.Order != null)
                        {
                            if (!_activeMarketOrdersMap.Remove(mOrder.Order.ClOrdID))
                            {
                                throw new Exception("Market Order Not Found " + mOrder.Order.ClOrdID);
                            }
                        }

                        ProcessMarketOrderFailed(agentEvent.Timestamp, mOrder);

                        break;
                    }
                    case AgentEventTypeEnum.CONFIGURATION_CHANGE:
                        ProcessConfigurationChange((IAgentConfig)agentEvent.Msg);
                        break;

                    case AgentEventTypeEnum.AGENT_START:
                        // Instrument infos are cleared before ProcessStart so the strategy starts
                        // from fresh per-instrument state, though positions by asset survive and
                        // are reattached on next lookup.
                        _instrumentInfos.Clear();
                        ProcessStart(agentEvent.Timestamp, (IAgentConfig)agentEvent.Msg);

                        // Assigning STARTED triggers the setter's start-time and
                        // security-definition side effects before the engine is told the agent
                        // started.
                        CurrentState = AgentStateEnum.STARTED;
                        _engine.SendNotification(new AgentStateNotification(Name, AgentStateEnum.STARTED));
                        break;
                    case AgentEventTypeEnum.AGENT_STOP:
                        _startTime = 0;
                        CurrentState = AgentStateEnum.STOPPING;
                        ProcessStop();
                        // ProcessStop may move the state to STOPPED. Non-threaded agents tear down
                        // right here; threaded agents leave it to Run's loop exit.
                        if (!_isThreaded && CurrentState == AgentStateEnum.STOPPED)
                        {
                            StopAgent();
                        }

                        break;
                    case AgentEventTypeEnum.ALGO_STATE_CHANGE:
                        AlgoStateEnum newAlgoState = ((IAgentData)agentEvent.Msg).AlgoState;
                        
                        // Only an actual change is acted on. The field is updated before the hook
                        // so the hook sees the new state, with the previous one passed alongside.
                        if (newAlgoState != _algoState)
                        {
                            AlgoStateEnum cachedState = _algoState;
                            _algoState = newAlgoState;
                            ProcessAlgoStateChange(newAlgoState, cachedState);
                            _engine.SendNotification(new AlgoStateNotification(Name, newAlgoState));
                        }

                        break;
                    case AgentEventTypeEnum.INTER_STRATEGY_MESSAGE:
                        this.ProcessInterStrategyMessage(agentEvent.Timestamp, agentEvent.Instrument,
                            (object)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.MARKET_STATE_CHANGE:
                        this.ProcessMarketStateChange(agentEvent.Timestamp, agentEvent.Source,
                            (MarketStateEnum)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.INTERNAL_AGENT_EVENT:
                        this.ProcessInternalAgentEvent(agentEvent);
                        break;
                    case AgentEventTypeEnum.TIMER_EVENT:
                        this.ProcessTimerEvent(agentEvent.Timestamp, (string)agentEvent.Msg);
                        break;
                    case AgentEventTypeEnum.CONFIGURATION_REQUEST:
                    // These event types are accepted and ignored; any other unlisted type throws
                    // ArgumentOutOfRangeException.
                    case AgentEventTypeEnum.AGENT_DETAILS:
                    case AgentEventTypeEnum.AGENT_TIMER_INFO:
                    case AgentEventTypeEnum.USER_ALERT:
                    case AgentEventTypeEnum.USER_ALERT_ACK:
                    case AgentEventTypeEnum.HIGH_FREQUENCY_EVENT:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            ProcessAgentEventsFinished(agentEvents[agentEvents.Count - 1].Timestamp);

            // After each batch, changed passive orders are pushed to their markets when
            // HandlePassiveOnSet was configured. Batching is used only when the config both allows
            // it and marks the agent as standard.
            if (_updatePassiveOrdersOnSet)
            {
                this.SendPassiveOrders(_agentConfig.AllowBatchPassives && _agentConfig.IsStandardAgent);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }

    ///
    /// AgentWorker
    ///
    public void SendMarketEvents(List<AMMarketEvent> amMarketEvents)
    {
    }

    /// <summary>
    /// Sends only instruments whose passive orders have changed bids or asks; unchanged ones
    /// produce no market call.
    /// </summary>
    public void SendPassiveOrders(bool useBatch)
    {
        foreach (var info in _instrumentInfos.Values)
        {
            var passiveOrders = info.PassiveOrders;
            if (passiveOrders.BidsChanged || passiveOrders.AsksChanged)
            {
                var instrument = info.Instrument;
                ((IMarket)instrument.Market).SetPassiveOrders(this, instrument, passiveOrders, useBatch);
            }
        }
    }

    public void PlaceMarketEvents(IInstrument instrument, List<AMMarketEvent> marketEvents)
    {
        ((IMarket)instrument.Market).SetMarketEvents(this, instrument, marketEvents, true);
    }

    /// <summary>
    /// Writes one BASE snapshot row per instrument whose book exists and has both sides; does
    /// nothing unless very basic logging is enabled.
    /// </summary>
    public void ProcessBaseLoggers(long timestamp)
    {
        if (!_agentConfig.EnableVeryBasicLogging)
        {
            return;
        }

        foreach (var (inst, info) in _instrumentInfos)
        {
            if (info.OrderBook != null && ((AMOrderBook)info.OrderBook).HasBothSides())
            {
                VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.BASE, inst,
                    BaseLoggerSnapshot(timestamp, info));
            }
        }
    }

    public void ProcessLogForInstrument(long timestamp, IInstrument instrument)
    {
        if (!_agentConfig.EnableVeryBasicLogging)
        {
            return;
        }

        // The dictionary indexer throws KeyNotFoundException for an instrument this agent has
        // never looked up.
        IInstrumentInfo info = _instrumentInfos[instrument];

        if (info.OrderBook == null || !((AMOrderBook)info.OrderBook).HasBothSides())
        {
            return;
        }

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.BASE, instrument,
            BaseLoggerSnapshot(timestamp, info));
    }

    /// <summary>
    /// This and the next three queries cast the instrument's market to Market and read the order
    /// manager it keeps for this agent's name.
    /// </summary>
    public bool HasPendingAsks(IInstrument instrument)
    {
        return ((Market)instrument.Market)
            .OrderManagerForAgent(instrument, _name).HasPendingAsks;
    }

    public bool HasPendingBids(IInstrument instrument)
    {
        return ((Market)instrument.Market)
            .OrderManagerForAgent(instrument, _name).HasPendingBids;
    }

    public bool HasPendingOrders(IInstrument instrument)
    {
        return ((Market)instrument.Market)
            .OrderManagerForAgent(instrument, _name).HasPendingOrders;
    }

    public bool HasPendingMarketOrderCancels(IInstrument instrument)
    {
        return ((Market)instrument.Market)
            .OrderManagerForAgent(instrument, _name).MarketOrderManager.HasPendingCancels;
    }

    /// <summary>
    /// Reuses the shared StringBuilder. The row is name, nanosecond timestamp, its local-time text,
    /// position size, total P&amp;L valued against the current book, total shares traded and
    /// inventory cash. The string must be taken before another logging method clears the builder.
    /// </summary>
    protected string BaseLoggerSnapshot(long timestamp, IInstrumentInfo info)
    {
        sb.Clear();
        sb.Append(Name).Append(",")
            .Append(timestamp).Append(",")
            .Append(welvoro.collections.time.Time.NanosToLocalString(timestamp)).Append(",")
            .Append(info.Position.PositionSize).Append(",")
            .Append(info.Position.TotalPL((AMOrderBook)info.OrderBook)).Append(",")
            .Append(info.Position.TotalSharesTraded).Append(",")
            .Append(this.Inventory.CashValue);

        return sb.ToString();
    }


    /// <summary>
    /// ORDER row for a newly placed market order: timestamps, name, NEW, then instrument, side,
    /// quantity, price, two zero fill columns, time in force, ClOrdID, method, parameter and
    /// comment.
    /// </summary>
    protected void LogMarketOrderNew(IMarketOrderWrapper order)
    {
        if (!_agentConfig.EnableVeryBasicLogging)
        {
            return;
        }

        sb.Clear();

        sb.Append(_clock.GetNanoTime()).Append(",")
            .Append(welvoro.collections.time.Time.NanosToLocalString(_clock.GetNanoTime())).Append(",")
            .Append(Name).Append(",")
            .Append("NEW,")
            .Append(order.MarketOrder.Inst.UniqueId).Append(",")
            .Append(order.MarketOrder.Order.Side).Append(",")
            .Append(order.MarketOrder.Order.OrderQty).Append(",")
            .Append(order.MarketOrder.Order.Price).Append(",")
            .Append("0,0,") //no AvgShares or AvgCost, yes those are different
            .Append(order.MarketOrder.Order.TimeInForce).Append(",")
            .Append(order.MarketOrder.Order.ClOrdID).Append(",")
            .Append(order.MarketOrder.Method).Append(",")
            .Append(order.MarketOrder.Param).Append(",")
            .Append(order.MarketOrder.Comment);

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.ORDER, order.MarketOrder.Inst,
            sb.ToString());
    }

    /// <summary>
    /// The status column is COMPLETE when complete is true, otherwise PARTIAL if anything filled,
    /// else FAILED; for example complete false with FilledAmount 300 logs PARTIAL.
    /// </summary>
    protected void LogMarketOrderDone(IMarketOrder order, long timestamp, bool complete)
    {
        if (!_agentConfig.EnableVeryBasicLogging)
        {
            return;
        }

        sb.Clear();

        sb.Append(timestamp).Append(",")
            .Append(welvoro.collections.time.Time.NanosToLocalString(timestamp)).Append(",")
            .Append(Name).Append(",")
            .Append(complete ? "COMPLETE," :
                order.FilledAmount > 0 ? "PARTIAL," : "FAILED,")
            .Append(order.Order.Instrument.UniqueId).Append(",")
            .Append(order.Order.Side).Append(",")
            .Append(order.Order.OrderQty).Append(",")
            .Append(order.Order.Price).Append(",")
            .Append(order.FilledAmount).Append(",")
            .Append(order.AvgPriceFilled).Append(",")
            .Append(order.Order.TimeInForce).Append(",")
            .Append(order.Order.ClOrdID).Append(",")
            .Append(order.Method).Append(",")
            .Append(order.Param).Append(",")
            .Append(order.Comment);

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.ORDER, order.Inst,
            sb.ToString());
    }

    /// <summary>
    /// Used when the order's details may be missing. Empty columns stand in for instrument, side,
    /// quantity, price, time in force and ClOrdID, so fill amount, average price, method and
    /// parameter line up with LogMarketOrderDone's columns.
    /// </summary>
    protected void LogMarketOrderFailed(IMarketOrder order, long timestamp, bool complete)
    {
        if (!_agentConfig.EnableVeryBasicLogging)
        {
            return;
        }

        sb.Clear();

        sb.Append(timestamp).Append(",")
            .Append(welvoro.collections.time.Time.NanosToLocalString(timestamp)).Append(",")
            .Append(Name).Append(",")
            .Append(complete ? "COMPLETE," :
                order.FilledAmount > 0 ? "PARTIAL," : "FAILED,")
            .Append(",") //no Instrument
            .Append(",") //no Side
            .Append(",") //no OrderQTY
            .Append(",") //no Price
            .Append(order.FilledAmount).Append(",")
            .Append(order.AvgPriceFilled).Append(",")
            .Append(",") //no TimeInForce
            .Append(",") //no ClOrdID
            .Append(order.Method).Append(",")
            .Append(order.Param);

        VeryBasicLogger.Instance.EnqueueMessage(VeryBasicLogger.VBLEntryType.ORDER, order.Inst,
            sb.ToString());
    }

    /// <summary>
    /// Instruments with no entry in the open map count as not available.
    /// </summary>
    public bool IsMarketAvailableForTrading(IInstrument instrument)
    {
        if (_marketOpenMap.TryGetValue(instrument, out var available))
        {
            return available;
        }

        return false;
    }

    #region HandlerFunctions

    /// <summary>
    /// The position is updated from the report before ProcessTrade runs, so the hook sees the
    /// post-trade position.
    /// </summary>
    protected void HandleTrade(IExecutionReport erm, long timestamp)
    {
        IInstrumentInfo info = GetInstrumentInfo(erm.Instrument);
        info.Position.ProcessChange(erm);
        ProcessTrade(timestamp, erm.Instrument, erm);
    }

    private void HandleRejected(IExecutionReport erm, long timestamp)
    {
        ProcessOrderReject(timestamp, erm);
    }
    
     protected void HandleExecutionReportEvent(IAgentEvent agentEvent)
    {
        IExecutionReport erm = (IExecutionReport)agentEvent.Msg;

        // Fills, partial fills and trades update the position; rejects go to ProcessOrderReject;
        // every other exec type is ignored.
        switch (erm.ExecType.innerEnumValue)
        {
            case ExecTypeEnum.InnerEnum.FILL:
            case ExecTypeEnum.InnerEnum.PARTIAL_FILL: //these are all handled by position manager
            case ExecTypeEnum.InnerEnum.TRADE:
                HandleTrade(erm, agentEvent.Timestamp);
                break;
            case ExecTypeEnum.InnerEnum.REJECTED:
                HandleRejected(erm, agentEvent.Timestamp);
                break;
        }
    }

    protected void HandleTimeAndSalesEvent(IAgentEvent agentEvent)
    {
        ProcessTimeAndSales(agentEvent.Timestamp, agentEvent.Instrument, (ITimeAndSales)agentEvent.Msg);
    }
    #endregion

    #region Timers

    /// <summary>
    /// The delay must be positive. Any existing task with the same id is cancelled and replaced in
    /// the map before the market check. Scheduling only succeeds through a matching-engine market
    /// that is not a live data source; otherwise it throws.
    /// </summary>
    private void ScheduleTimerTask(string timerId, long delayMs, bool isPeriodic)
    {
        if (delayMs <= 0)
        {
            throw new Exception(Name + " timer " + timerId + " delay must be greater than 0");
        }

        var myEvent = new AgentTimerTask(this, timerId, delayMs, isPeriodic);

        
        swapTimerEvent(_timerMap, myEvent);
        
        if (_matchingEngineMarket != null && !_matchingEngineMarket.IsLiveDataSource())
        {
            _matchingEngineMarket.ScheduleTimerEvent(myEvent);
            return;
        }

        throw new Exception("No Matching Market Found For Timer " + timerId);
    }


    public void ScheduleTimerEvent(string timerId, long delayMs)
    {
        this.ScheduleTimerTask(timerId, delayMs, false);
    }
    
    public void SchedulePeriodicTimerEvent(string timerId, long periodicityMs)
    {
        this.ScheduleTimerTask(timerId, periodicityMs, true);
    }
    
    /// <summary>
    /// Keeps at most one task per id: the previous task, if any, is cancelled and the new one
    /// stored and returned.
    /// </summary>
    public static AgentTimerTask swapTimerEvent(Dictionary<string, AgentTimerTask> map, AgentTimerTask newTask)
    {
        if (map.TryGetValue(newTask.ID, out var temp2))
        {
            temp2.Cancel();
        }
        map[newTask.ID] = newTask;
        return newTask;
    }
    
    /// <summary>
    /// Unknown ids are ignored; a known task is cancelled and forgotten, so HasTimerEvent returns
    /// false for it afterwards.
    /// </summary>
    public void CancelTimerEvent(string timerId)
    {
        if (this._timerMap.TryGetValue(timerId, out var temp))
        {
            temp.Cancel();
            this._timerMap.Remove(timerId);
        }
    }

    public bool HasTimerEvent(string timerId)
    {
        return this._timerMap.ContainsKey(timerId);
    }
    
    #endregion

    public IMatchingEngineMarket MatchingEngineMarket
    {
        get { return _matchingEngineMarket; }
        set { this._matchingEngineMarket = value; }
    }

    /// <summary>
    /// On a negative acknowledgement the position change for this report is undone locally before
    /// the market is told, so the local position matches what the market accepted.
    /// </summary>
    public void AcknowledgeTrade(IExecutionReport erm, bool ack)
    {
        IInstrument inst = erm.Instrument;
        
        if (!ack)
        {
            GetInstrumentInfo(inst).Position.UndoChange(erm);
        }

        ((IMarket)inst.Market).AcknowledgeTrade(erm, ack, false);
    }

    /// <summary>
    /// Returns a new dictionary keyed by ClOrdID holding each wrapper's inner order cast to
    /// AMMarketOrder; changing it does not change the tracked orders.
    /// </summary>
    public IDictionary<string, AMMarketOrder> GetActiveMarketOrders()
    {
        IDictionary<string, AMMarketOrder> r = new Dictionary<string, AMMarketOrder>();

        foreach (var pair in _activeMarketOrdersMap)
        {
            r.Add(pair.Key, (AMMarketOrder)pair.Value.MarketOrder);
        }

        return r;
    }

    public AMPassiveOrders GetPassiveOrders(IInstrument instrument)
    {
        return GetInstrumentInfo(instrument).PassiveOrders;
    }

    public AMPosition GetPosition(IInstrument instrument)
    {
        return GetInstrumentInfo(instrument).Position;
    }

    /// <summary>
    /// Returns a copy with each position cast to AMPosition; the positions themselves are the live
    /// shared objects.
    /// </summary>
    public Dictionary<IFungibleAsset, AMPosition> GetPositionsByAsset()
    {
        Dictionary<IFungibleAsset, AMPosition> r = new Dictionary<IFungibleAsset, AMPosition>();

        foreach (var pair in _positionByAsset)
        {
            r.Add(pair.Key, (AMPosition)pair.Value);
        }

        return r;
    }

    public AMOrderBook GetOrderBookForInstrument(IInstrument instrument)
    {
        return GetInstrumentInfo(instrument).OrderBook;
    }
    
    /// <summary>
    /// Calls getXBook on the stored book with this agent's order manager for the instrument; throws
    /// if no book has been stored yet.
    /// </summary>
    public AMOrderBook GetOrderBookXOwnOrders(IInstrument instrument)
    {
        return GetInstrumentInfo(instrument).OrderBook.getXBook(
            ((Market)instrument.Market).OrderManagerForAgent(instrument, this._name));
    }

    /// <summary>
    /// Explicit interface form: returns only the ClOrdID, or null when the market declined to
    /// create the order.
    /// </summary>
    string? AMAgentManager.PlaceMarketOrder(IInstrument instrument, long qty, MarketOrderMethod method,
        long methodParameter, string comment)
    {
        return this.PlaceMarketOrder(instrument, qty, method, methodParameter, comment)?.MarketOrder.Order.ClOrdID;
    }

    /// <summary>
    /// Returns false for an unknown id. True means the cancel request was passed to the
    /// matching-engine market; the order stays in the active map until a completed or failed event
    /// removes it.
    /// </summary>
    public bool CancelMarketOrder(string orderId)
    {
        if (!_activeMarketOrdersMap.TryGetValue(orderId, out var marketOrderToCancel))
        {
            return false;
        }

        ((IMarket)_matchingEngineMarket).CancelMarketOrder(marketOrderToCancel);
            
        return true;
    }

    /// <summary>
    /// Uses the agent's stored book for the instrument and no trader.
    /// </summary>
    public IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity,
        MarketOrderMethod method, long methodParam, string comment)
    {
        return PlaceMarketOrder(instrument, quantity, method, methodParam,
            GetInstrumentInfo(instrument).OrderBook, null, comment);
    }

    public IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity,
        MarketOrderMethod method, long methodParam, IOrderBook orderbook, string comment)
    {
        return PlaceMarketOrder(instrument, quantity, method, methodParam,
            orderbook, null, comment);
    }

    /// <summary>
    /// The market creates the order; only a non-null result is tracked and logged, and a null
    /// result is returned to the caller as is.
    /// </summary>
    public IMarketOrderWrapper PlaceMarketOrder(IInstrument instrument, long quantity,
        MarketOrderMethod method, long methodParam, IOrderBook orderbook, ITrader trader, string comment)
    {
        IMarketOrderWrapper order =
            ((IMarket)instrument.Market).PlaceMarketOrderOrder(this, instrument, quantity,
                method, methodParam, orderbook, trader, comment);

        if (order != null)
        {
            AddActiveMarketOrder(order);
        }

        return order;
    }

    /// <summary>
    /// The indexer overwrites any entry with the same ClOrdID rather than throwing.
    /// </summary>
    public void AddActiveMarketOrder(IMarketOrderWrapper order)
    {
        this._activeMarketOrdersMap[order.MarketOrder.Order.ClOrdID] = order;
        this.LogMarketOrderNew(order);
    }

    /// <summary>
    /// Exposes the live map, so callers see orders added and removed by the dispatcher.
    /// </summary>
    public IDictionary<string, IMarketOrderWrapper> ActiveMarketOrdersMap
    {
        get { return this._activeMarketOrdersMap; }
    }

    public ICollection<IMarketOrderWrapper> ActiveMarketOrders
    {
        get { return this._activeMarketOrdersMap.Values; }
    }

    /// <summary>
    /// Events sent to a stopped agent are silently dropped.
    /// </summary>
    public void EnqueueEvent(IAgentEvent agentEvent)
    {
        if(_currentState != AgentStateEnum.STOPPED)
            _queue.Enqueue(agentEvent);
    }

    /// <summary>
    /// Order matters here. Config, simulation id and the passive flag are stored first, the state
    /// becomes STARTING, the queue is recreated, which discards anything queued earlier, and only
    /// then is AGENT_START enqueued. Non-threaded agents process it before returning; the event is
    /// returned either way.
    /// </summary>
    public IAgentEvent Start(IAgentConfig agentConfig)
    {
        _agentConfig = agentConfig;

        _simulationID = agentConfig.MatchingMarketID;

        _updatePassiveOrdersOnSet = agentConfig.HandlePassiveOnSet;

        CurrentState = AgentStateEnum.STARTING;

        Name = agentConfig.Name;
        SetQueueSize(1000);

        AgentEvent msg =
            new AgentEvent(null, _clock.GetNanoTime(), AgentEventTypeEnum.AGENT_START, null, agentConfig);
        EnqueueEvent(msg);

        if (!_isThreaded)
        {
            ProcessAgentEvents();
        }

        return msg;
    }

    /// <summary>
    /// The state moves to STOPPING at once, so the dispatcher's STOPPED teardown is not triggered
    /// yet; AGENT_STOP then runs ProcessStop in queue order after earlier events.
    /// </summary>
    public IAgentEvent Stop(IAgentConfig agentConfig)
    {
        CurrentState = AgentStateEnum.STOPPING;

        AgentEvent msg =
            new AgentEvent(null, _clock.GetNanoTime(), AgentEventTypeEnum.AGENT_STOP, null, agentConfig);
        EnqueueEvent(msg);

        if (!_isThreaded)
        {
            ProcessAgentEvents();
        }

        return msg;
    }
    
    public void SendAgentStateDetails()
    {
        _engine.SendNotification(new AlgoStateNotification(Name, _algoState));
    }

    /// <summary>
    /// Creates the info on first request for an instrument. Its Position comes from the by-asset
    /// map, so two instruments of one fungible asset share a Position: the second lookup finds the
    /// first one's Position instead of making a new one.
    /// </summary>
    public IInstrumentInfo GetInstrumentInfo(IInstrument inst)
    {
        if (!this._instrumentInfos.TryGetValue(inst, out var info))
        {
            if (!this._instrumentInfos.TryGetValue(inst, out info))
            {
                info = new InstrumentInfo(inst);
                IFungibleAsset asset2 = inst.FungibleAsset;
                if (!this._positionByAsset.TryGetValue(asset2, out var pos))
                {
                    pos = new Position(inst);
                    this._positionByAsset.Add(asset2, pos);
                }

                info.Position = pos;
                this._instrumentInfos.Add(inst, info);
                
                // Instruments whose symbol contains "EVENT" get an info and position but are not
                // added to the inventory, and their position is not attached to it.
                if (!inst.Symbol.Contains("EVENT"))
                {
                    _inventory.AddInstrument(info, inst, pos);
                    pos.AttachInventory(_inventory);
                }
            }
        }

        return info;
    }

    public IDictionary<IInstrument, IInstrumentInfo> GetInstrumentInfo()
    {
        return this._instrumentInfos;
    }

    public double GetPL(IInstrument instrument)
    {
        return this.GetInstrumentInfo(instrument).LastPL;
    }

    /// <summary>
    /// Sums LastPL across every known instrument; returns 0.0 when there are none.
    /// </summary>
    public double GetPL()
    {
        double num = 0.0;

        foreach (var info in this._instrumentInfos.Values)
        {
            num += info.LastPL;
        }

        return num;
    }

    public long GetStartTime()
    {
        return this._startTime;
    }

    /// <summary>
    /// Returns 0 when not started; otherwise milliseconds since STARTED, e.g. start 1000 and clock
    /// 4500 gives 3500.
    /// </summary>
    public long GetUptimeMsec()
    {
        if (this._startTime == 0L)
        {
            return 0L;
        }

        return this._clock.GetMilliTime() - this._startTime;
    }

    protected void RegisterForMarketData(IInstrument instrument)
    {
        this.RegisterForMarketData(instrument, new MarketDataSubscription(this));
    }

    /// <summary>
    /// Records the info under its fungible asset and market name, replacing any earlier entry for
    /// the same market name. These entries are made before the market null check, so they remain
    /// even when the method throws. A subscription without a subscriber is given this agent.
    /// </summary>
    protected void RegisterForMarketData(IInstrument instrument, IMarketDataSubscription subscriptionSettings)
    {
        IFungibleAsset fungibleAsset = instrument.FungibleAsset;
        if (!_instrumentInfoByAsset.TryGetValue(fungibleAsset, out var dictionary))
        {
            dictionary = new Dictionary<string, IInstrumentInfo>();
            this._instrumentInfoByAsset.Add(fungibleAsset, dictionary);
        }

        dictionary[instrument.MarketName] = this.GetInstrumentInfo(instrument);
        IMarket market = (IMarket)instrument.Market;
        if (market != null)
        {
            if (subscriptionSettings.Subscriber == null)
            {
                subscriptionSettings.Subscriber = this;
            }

            market.RegisterMarketDataEventListener(instrument, subscriptionSettings);
        }
        else
        {
            throw new Exception("Market is null for inst " + instrument);
        }
    }

    /// <summary>
    /// Throws when the instrument has no market; this does not remove the instrument's info or
    /// by-asset entry.
    /// </summary>
    protected void UnregisterForMarketData(IInstrument instrument)
    {
        IMarket market = (IMarket)instrument.Market;
        if (market != null)
        {
            market.UnregisterMarketDataEventListener(this, instrument);
            return;
        }


        throw new Exception("Market is null for inst " + instrument);
    }

    /// <summary>
    /// The message becomes an INTER_STRATEGY_MESSAGE on the target's queue, stamped with this
    /// agent's clock; with processAgentEvents set, the target is asked to drain its queue right
    /// away on this thread.
    /// </summary>
    protected void SendInterAgentMessage(IAgent<IAgentConfig> toAgent, IInstrument instrument, object payload,
        bool processAgentEvents = false)
    {
        AgentEvent agentEvent =
            new AgentEvent(null, _clock.GetNanoTime(), AgentEventTypeEnum.INTER_STRATEGY_MESSAGE, instrument, payload);
        toAgent.EnqueueEvent(agentEvent);
        if (processAgentEvents)
        {
            toAgent.ProcessAgentEvents();
        }
    }

    /// <summary>
    /// The running agents are collected into a set first, so each agent receives the payload once
    /// and the source collection is not iterated while sending.
    /// </summary>
    protected void BroadcastInterAgentMessage(IInstrument instrument, object payload)
    {
        HashSet<IAgentThread> hashSet =
            new HashSet<IAgentThread>(AgentConfigManager.Instance.GetRunningAgents());
        {
            foreach (IAgentThread agentThread in hashSet)
            {
                this.SendInterAgentMessage(agentThread.Agent, instrument, payload);
            }
        }
    }

    /// <summary>
    /// Answers a positions request by sending the requester a read-only wrapper over this agent's
    /// live position map, not a copy, with no instrument. Any other payload type is ignored.
    /// </summary>
    protected void ProcessInterStrategyMessage(long timestamp, IInstrument instrument, object payload)
    {
        if (payload is IAgentPositionsRequest info)
        {
            AgentPositionsResponse agentPositionsResponse = new AgentPositionsResponse(this,
                new ReadOnlyDictionary<IFungibleAsset, IPosition>(_positionByAsset)
            );
            this.SendInterAgentMessage(info.FromAgent, null, agentPositionsResponse);
        }
    }

    /// <summary>
    /// Sets up the defaults: the algo starts Halted, the strategy id comes from the shared counter,
    /// and fill deduction and passive-order sending after each batch are on until Start applies the
    /// config.
    /// </summary>
    protected Agent()
    {
        _thisLocker = new object();
        _algoState = AlgoStateEnum.Halted;
        this._strategyId = Agent.AssignAgentId();
        this._autoDeductFillsFromPassiveOrders = true;

        _updatePassiveOrdersOnSet = true;
        _instrumentInfos = new Dictionary<IInstrument, IInstrumentInfo>();
        _marketOpenMap = new Dictionary<IInstrument, bool>();

        _positionByAsset = new Dictionary<IFungibleAsset, IPosition>();
        _instrumentInfoByAsset = new Dictionary<IFungibleAsset, Dictionary<string, IInstrumentInfo>>();

        _activeMarketOrdersMap = new Dictionary<string, IMarketOrderWrapper>();
        _timerMap = new Dictionary<string, AgentTimerTask>();

        _inventory = new Inventory();
        sb = new StringBuilder();
    }
}
