/*
 * Turns the callbacks of the Agent base class into .NET events for an AMAgent, the object this
 * class wraps. The constructor makes this object the wrapped agent's manager and events handler.
 * ProcessStart stores the configuration that later security definitions are checked against.
 * Security definitions that pass that check get a market data subscription, and each instrument's
 * open or closed state is tracked in _marketOpenMap. The Process* overrides raise events only on
 * the explicitly implemented AMAgentEventsHandler interface, and each event's add accessor keeps a
 * given handler registered at most once.
 */
using welvoro.core.com.financial.marketdata;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.securities.enums;
using welvoro.model.com.agent.enums;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.marketdata.marketevent.eums;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.securities;
using welvoro.model.com.market;
using welvoro.model.api.com.config;
using System;
using welvoro.model.api.com.config.parent;

namespace welvoro.core.com.agent.api
{
    public class APIAgent: Agent, AMAgentEventsHandler
    {
        /// <summary>
        /// The wrapped agent; after construction it points back to this object both as Manager and
        /// as EventsHandler.
        /// </summary>
        private AMAgent _agent;
        /// <summary>
        /// Null until ProcessStart runs, and ProcessSecurityDefinition reads it, so start has to
        /// come before any security definition is processed.
        /// </summary>
        private IAgentConfig _config;

        /// <summary>
        /// Sets the back-references before calling init(), so both are already in place while
        /// init() runs; the result of init() is stored as the agent's Initialized flag.
        /// </summary>
        public APIAgent(AMAgent agent)
        {
            _agent = agent;
            _agent.Manager = this;
            _agent.EventsHandler = this;
            _agent.Initialized = _agent.init();
        }

        /// <summary>
        /// Subscribes to market data for an instrument that passes the configured filter and
        /// announces it through OnInstrumentSubscription; any other instrument is ignored without
        /// notice.
        /// </summary>
        protected override void ProcessSecurityDefinition(long timestamp, IInstrument sdm)
        {
            // An instrument qualifies through either of two paths. Its UniqueId is listed in
            // SubcriberIDs, or all three of these hold: it is on the configured matching market,
            // its exchange name begins with "EVENTS", and its type is Unknown. For example, an
            // event instrument on that market with exchange "EVENTS_X" is taken even when it is
            // not listed.
            if (_config.SubcriberIDs.Contains( sdm.UniqueId) || 
                (sdm.MatchingMarketID == _config.MatchingMarketID && sdm.SecurityExchange.StartsWith("EVENTS") && sdm.InstrumentType == InstrumentTypeEnum.Unknown))
            {
                try
                {
                    // The as-cast yields null when the instrument's Market is not an IMarket, and
                    // the next call then throws, which goes through the catch below.
                    var market = (sdm.Market as IMarket);
                    MarketDataSubscription mdl = new MarketDataSubscription(this);
                    market.RegisterMarketDataEventListener(sdm, mdl);
                    // Newly subscribed instruments start out as closed; only an Open market state
                    // event in ProcessMarketEvent sets them to true.
                    _marketOpenMap[sdm] = false;
                    _onInstrumentSubscription?.Invoke(this, new InstrumentEventArgs(timestamp, sdm));
                }
                catch(Exception e )
                {
                    // The exception is printed to the console and then rethrown with "throw;",
                    // which keeps the original stack trace for the caller.
                    Console.WriteLine(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Security status changes, position changes, auto-acks, session high/low, order rejects,
        /// configuration changes and algo state changes are received here but raise no event for
        /// subscribers.
        /// </summary>
        protected override void ProcessSecurityStatusChange(long timestamp, IInstrument instrument, ISecurityStatus securityStatus)
        {
        }

        protected override void ProcessBookChange(long timestamp, IInstrument instrument, IOrderBook book)
        {
            // The book is cast to the concrete AMOrderBook that the event args need; any other
            // IOrderBook implementation throws InvalidCastException.
            _onOrderBook?.Invoke(this, new OrderBookEventArgs(timestamp, instrument, (AMOrderBook)book));
        }


        protected override void ProcessMarketEvent(long timestamp, IInstrument instrument, AMMarketEvent mEvent)
        {
            // Checks run in a fixed order (market state, then future events list, then heartbeat),
            // and each branch returns, so an event raises exactly one event. An event that
            // implements more than one of these interfaces is handled only by the first matching
            // branch.
            if (mEvent is IMarketStateEvent)
            {
                var ev = (IMarketStateEvent) mEvent;

                // Only Open and Closed change _marketOpenMap. These two also raise their own
                // events instead of OnMarketEvent.
                switch (ev.MarketStateType)
                {
                    case MarketStateTypeEnum.Open:
                        _marketOpenMap[instrument] = true;
                        _onMarketOpen?.Invoke(this, new InstrumentEventArgs(timestamp, instrument));
                        break;

                    case MarketStateTypeEnum.Closed:
                        _marketOpenMap[instrument] = false;
                        _onMarketClose?.Invoke(this, new InstrumentEventArgs(timestamp, instrument));
                        break;

                    // Other market states are passed on unchanged through the generic
                    // OnMarketEvent.
                    default:
                        _onMarketEvent?.Invoke(this, new MarketEventArgs(timestamp, instrument, mEvent));
                        break;
                }
                return;
            }

            if (mEvent is IFutureMarketEvents)
            {
                // Only the inner MarketEvents collection is forwarded. The instrument is not part
                // of these args.
                _onFutureEventList?.Invoke(this, new FutureEventListArgs(timestamp, 
                    ((IFutureMarketEvents)mEvent).MarketEvents));
                return;
            }

            if (mEvent is IHeartbeatEvent)
            {
                // Heartbeats carry only the timestamp.
                _onHeartbeat?.Invoke(this, new TimestampedEventArgs(timestamp));
                return;
            }
            // Fallback for every event type not matched above.
            _onMarketEvent?.Invoke(this, new MarketEventArgs(timestamp, instrument, mEvent));
        }

        protected override void ProcessPositionChange(long timestamp, IFungibleAsset symbol, IPosition erm)
        {
        }

        protected override void ProcessTrade(long timestamp, IInstrument instrument, IExecutionReport erm)
        {
            // Only the last fill's price, quantity and side are forwarded; the rest of the
            // execution report is dropped.
            _onTradeOccurred?.Invoke(this, new TradeEventArgs(timestamp,
                                                  instrument,
                                                  erm.LastPx,
                                                  erm.LastShares,
                                                  erm.Side));
        }

        protected override void ProcessAutoAck(IExecutionReport erm)
        {
        }

        protected override void ProcessTimeAndSales(long timestamp, IInstrument instrument, ITimeAndSales timeAndSales)
        {
            // Like the order book, the time-and-sales object must be the concrete AMTimeAndSales,
            // or the cast throws.
            _onTimeAndSales?.Invoke(this, new TimeAndSalesEventArgs(timestamp, instrument, (AMTimeAndSales)timeAndSales));
        }

        protected override void ProcessSessionHighLow(long timestamp, IInstrument instrument,
            ISessionHighLow sessionHighLow)
        {
        }

        protected override void ProcessOrderReject(long timestamp, IExecutionReport erm)
        {
        }

        protected override void ProcessConfigurationChange(IAgentConfig newConfiguration)
        {
        }

        protected override void ProcessAlgoStateChange(AlgoStateEnum newAlgoState, AlgoStateEnum prevAlgoState)
        {
        }

        protected override void ProcessStart(long timestamp, IAgentConfig initialConfiguration)
        {
            // The configuration is stored before OnStart fires, so handlers, and any security
            // definitions that follow, already see it.
            _config = initialConfiguration ;
            _onStart?.Invoke(this, new ConfigEventArgs(timestamp, initialConfiguration));
        }

        protected override void ProcessStop()
        {
            _onStop?.Invoke(this, EventArgs.Empty);
        }

        protected override void ProcessMarketOrderComplete(long timestamp, IMarketOrder mOrder)
        {
            // The order is logged first and then announced. The event args take the instrument
            // from the order's Inst property, so the order must be an AMMarketOrder.
            LogMarketOrderDone(mOrder, timestamp, true);
            _onMarketOrderComplete?.Invoke(this, new MarketOrderEventArgs(timestamp,((AMMarketOrder)mOrder).Inst, (AMMarketOrder)mOrder));
        }

        protected override void ProcessMarketOrderFailed(long timestamp, IMarketOrder mOrder)
        {
            // Failed orders follow the same pattern as completed ones: log, then raise an event
            // with the same cast.
            LogMarketOrderFailed(mOrder, timestamp, false);
            _onMarketOrderFailed?.Invoke(this, new MarketOrderEventArgs(timestamp,((AMMarketOrder)mOrder).Inst, (AMMarketOrder)mOrder));
        }

        protected override void ProcessTimerEvent(long timestamp, string id)
        {
            _onTimerEvent?.Invoke(this, new TimerEventArgs(timestamp, id));
        }

        protected override void ProcessAgentEventsFinished(long timestamp)
        {
            _onEventProcessingFinished?.Invoke(this, new TimestampedEventArgs(timestamp));
        }

        protected override void ProcessAgentEventsStarted(long timestamp)
        {
            _onEventProcessingStarted?.Invoke(this, new TimestampedEventArgs(timestamp));
        }

        #region IAgentEventsHandler Impl

        /// <summary>
        /// Each event has a private backing field and is exposed only through explicit
        /// AMAgentEventsHandler implementation, so subscribers have to reach it through an
        /// interface reference.
        /// </summary>
        private event EventHandler<ConfigEventArgs> _onStart;
        event EventHandler<ConfigEventArgs> AMAgentEventsHandler.OnStart
        {
            add
            {
                // Removing the handler before adding it makes subscription idempotent. If the same
                // handler is added twice, the first add registers it, and the second removes it
                // and re-adds it, so it runs once per raise instead of twice.
                _onStart -= value;
                _onStart += value;
            }
            // Because a handler is never present more than once, one remove fully unsubscribes it.
            remove => _onStart -= value;
        }

        private event EventHandler _onStop;
        event EventHandler AMAgentEventsHandler.OnStop
        {
            add
            {
                _onStop -= value;
                _onStop += value;
            }
            remove => _onStop -= value;
        }

        private event EventHandler<OrderBookEventArgs> _onOrderBook;
        event EventHandler<OrderBookEventArgs> AMAgentEventsHandler.OnOrderBook
        {
            add
            {
                _onOrderBook -= value;
                _onOrderBook += value;
            }
            remove => _onOrderBook -= value;
        }

        private event EventHandler<TimeAndSalesEventArgs> _onTimeAndSales;
        event EventHandler<TimeAndSalesEventArgs> AMAgentEventsHandler.OnTimeAndSales
        {
            add
            {
                _onTimeAndSales -= value;
                _onTimeAndSales += value;
            }
            remove => _onTimeAndSales -= value;
        }

        private event EventHandler<MarketEventArgs> _onMarketEvent;
        event EventHandler<MarketEventArgs> AMAgentEventsHandler.OnMarketEvent
        {
            add
            {
                _onMarketEvent -= value;
                _onMarketEvent += value;
            }
            remove => _onMarketEvent -= value;
        }

        private event EventHandler<MarketOrderEventArgs> _onMarketOrderComplete;
        event EventHandler<MarketOrderEventArgs> AMAgentEventsHandler.OnMarketOrderComplete
        {
            add
            {
                _onMarketOrderComplete -= value;
                _onMarketOrderComplete += value;
            }
            remove => _onMarketOrderComplete -= value;
        }

        private event EventHandler<MarketOrderEventArgs> _onMarketOrderFailed;
        event EventHandler<MarketOrderEventArgs> AMAgentEventsHandler.OnMarketOrderFailed
        {
            add
            {
                _onMarketOrderFailed -= value;
                _onMarketOrderFailed += value;
            }
            remove => _onMarketOrderFailed -= value;
        }

        private event EventHandler<TradeEventArgs> _onTradeOccurred;
        event EventHandler<TradeEventArgs> AMAgentEventsHandler.OnTradeOccurred
        {
            add
            {
                _onTradeOccurred -= value;
                _onTradeOccurred += value;
            }
            remove => _onTradeOccurred -= value;
        }

        private event EventHandler<TimerEventArgs> _onTimerEvent;
        event EventHandler<TimerEventArgs> AMAgentEventsHandler.OnTimerEvent
        {
            add
            {
                _onTimerEvent -= value;
                _onTimerEvent += value;
            }
            remove => _onTimerEvent -= value;
        }

        private event EventHandler<TimestampedEventArgs> _onHeartbeat;
        event EventHandler<TimestampedEventArgs> AMAgentEventsHandler.OnHeartbeat
        {
            add
            {
                _onHeartbeat -= value;
                _onHeartbeat += value;
            }
            remove => _onHeartbeat -= value;
        }

        private event EventHandler<InstrumentEventArgs> _onMarketOpen;
        event EventHandler<InstrumentEventArgs> AMAgentEventsHandler.OnMarketOpen
        {
            add
            {
                _onMarketOpen -= value;
                _onMarketOpen += value;
            }
            remove => _onMarketOpen -= value;
        }

        private event EventHandler<InstrumentEventArgs> _onMarketClose;
        event EventHandler<InstrumentEventArgs> AMAgentEventsHandler.OnMarketClose
        {
            add
            {
                _onMarketClose -= value;
                _onMarketClose += value;
            }
            remove => _onMarketClose -= value;
        }

        private event EventHandler<FutureEventListArgs> _onFutureEventList;
        event EventHandler<FutureEventListArgs> AMAgentEventsHandler.OnFutureEventList
        {
            add
            {
                _onFutureEventList -= value;
                _onFutureEventList += value;
            }
            remove => _onFutureEventList -= value;
        }

        private event EventHandler<TimestampedEventArgs> _onEventProcessingStarted;

        event EventHandler<TimestampedEventArgs> AMAgentEventsHandler.OnEventProcessingStarted
        {
            add
            {
                _onEventProcessingStarted -= value;
                _onEventProcessingStarted += value;
            }
            remove => _onEventProcessingStarted -= value;
        }

        private event EventHandler<TimestampedEventArgs> _onEventProcessingFinished;

        event EventHandler<TimestampedEventArgs> AMAgentEventsHandler.OnEventProcessingFinished
        {
            add
            {
                _onEventProcessingFinished -= value;
                _onEventProcessingFinished += value;
            }
            remove => _onEventProcessingFinished -= value;
        }

        /// <summary>
        /// Raised from ProcessSecurityDefinition after the market data listener is registered and
        /// the instrument is marked closed.
        /// </summary>
        private event EventHandler<InstrumentEventArgs> _onInstrumentSubscription;
        event EventHandler<InstrumentEventArgs> AMAgentEventsHandler.OnInstrumentSubscription
        {
            add
            {
                _onInstrumentSubscription -= value;
                _onInstrumentSubscription += value;
            }
            remove => _onInstrumentSubscription -= value;

        }

        #endregion
    }
}
