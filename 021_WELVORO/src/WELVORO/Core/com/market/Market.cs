/*
 * Serves as the base for a market connection: subclasses supply login state, the clock, market
 * data requests and the three order hooks, and this class keeps instrument definitions,
 * per-instrument info with books and order managers, and market data subscriptions. Incoming
 * books, time and sales, market events, session high/low and status messages are wrapped in
 * AgentEvent objects and queued on the subscribed agents. Agents give target quantities per price
 * tick; SetPassiveOrders stores them and CheckPassiveOrders compares them with live orders,
 * sending new, reduced or cancelled orders. Execution reports pass through CheckSlaps for market
 * orders first, then go to the agent's order manager by ExecType.
 */
namespace welvoro.core.com.market {
	public abstract class Market : welvoro.model.com.market.IMarket {
		/// <summary>
		/// The clock stamps TransactTime on outgoing orders and incoming reports, and its nano time
		/// stamps most agent events built here.
		/// </summary>
		public abstract welvoro.model.com.utility.IClock GetClock();
		public abstract bool LoggedIn();
		public abstract bool IsStarted();
		public abstract bool Init(welvoro.model.api.com.config.parent.IMarketConfig config);
		public abstract void Shutdown();
		public abstract void RequestMarketData(welvoro.model.com.financial.marketdata.IMarketDataRequest mdr);
		/// <summary>
		/// Each of the three Impl hooks is called only after the agent's order manager has recorded
		/// the new order, replace or cancel, so a subclass sends something the manager already
		/// tracks.
		/// </summary>
		public abstract void NewOrderImpl(welvoro.model.com.financial.orders.INewOrderSingle nos);
		public abstract void ReplaceOrderImpl(welvoro.model.com.financial.orders.IOrderReplace or);
		public abstract void CancelOrderImpl(welvoro.model.com.financial.orders.IOrderCancel oc);
		protected readonly System.Object _thisLocker = new System.Object();
		protected readonly System.Object _orderLocker = new System.Object();
		/// <summary>
		/// Counter appended to Name by GetNextOrderId; it is post-incremented, so a market named X
		/// hands out X0, X1, X2 and so on.
		/// </summary>
		protected long _orderIdx = 0;
		string _name;
		welvoro.model.api.com.market.MarketStateEnum _marketState;
		/// <summary>
		/// Taken from the static counter when the instance is built, so markets get M-0, M-1 and so
		/// on in creation order.
		/// </summary>
		protected string _marketId = AssignMarketId();
		/// <summary>
		/// The next MDReqID to hand out; the first request for any instrument gets "1".
		/// </summary>
		int _curMarketDataRequestId = 1;
		welvoro.model.api.com.config.parent.IMarketConfig _sessionConfig;
		/// <summary>
		/// Read by ReplaceOrder: true gives each replace a fresh ClOrdID, false reuses the replaced
		/// order's OrigClOrdID.
		/// </summary>
		protected bool _modifyOrderUsesNewOrderId = true;
		protected bool _ignoreLegFills = true;
		protected bool _isMarketDataOnly = false;
		protected bool _addTimeToOrderId = false;
		protected long _simulationID = 0;
		bool _checkPosition = false;
		protected welvoro.model.com.agent.ITrader _trader = null;
		/// <summary>
		/// Time in force of every limit order sent by SendNewOrders for passive targets.
		/// </summary>
		private welvoro.model.com.financial.orders.enums.TimeInForceEnum _defaultTIF = welvoro.model.com.financial.orders.enums.TimeInForceEnum.Day;
		long _pendingOrderTimeout;
		/// <summary>
		/// Maps each registered instrument to itself, so a lookup with an equal instrument returns
		/// the stored instance; methods here lock on the map itself.
		/// </summary>
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.securities.IInstrument> _securitiesMap = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.securities.IInstrument>();
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.securities.IInstrumentInfo> _instrumentInfos = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.securities.IInstrumentInfo>();
		/// <summary>
		/// Agent, then instrument, to the persistent target passive orders; an agent's inner map is
		/// created and the agent attached on first access.
		/// </summary>
		protected System.Collections.Generic.Dictionary<welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>, System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders>> _passiveOrdersPerAgent = new System.Collections.Generic.Dictionary<welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>, System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders>>();
		protected System.Collections.Generic.HashSet<welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>> _attachedAgents = new System.Collections.Generic.HashSet<welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>>();
		/// <summary>
		/// Subscriptions per instrument; reads and writes during registration happen under the
		/// _mdRequestMap lock.
		/// </summary>
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription>> _mdEventListeners = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription>>();
		/// <summary>
		/// The active request per instrument; whether an entry exists decides if a new registration
		/// sends a fresh request to the exchange.
		/// </summary>
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.marketdata.IMarketDataRequest> _mdRequestMap = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.marketdata.IMarketDataRequest>();
		/// <summary>
		/// Latest trading status from security status messages, copied onto incoming books by
		/// SetBookStatus.
		/// </summary>
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.securities.enums.SecurityTradingStatusEnum> _instToTradingStatusMap = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.securities.enums.SecurityTradingStatusEnum>();
		private System.Collections.Generic.HashSet<welvoro.model.com.financial.orders.IExecutionReport> _pendingAcks = new System.Collections.Generic.HashSet<welvoro.model.com.financial.orders.IExecutionReport>();
		private System.Collections.Generic.Dictionary<string, welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>> _nameToAgentMap = new System.Collections.Generic.Dictionary<string, welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>>();
		/// <summary>
		/// Read by CheckSlaps with the report's ClOrdID to find an agent order id, which then
		/// replaces ClOrdID on cancel reports and keys the two maps below.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string> _sessionToAgentOrdID = new System.Collections.Generic.Dictionary<string, string>();
		/// <summary>
		/// Holds the first terminal report per agent order id in CheckSlaps; a second one removes
		/// the entry and suppresses the agent notification, so a pair of reports yields one event.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, welvoro.model.com.financial.orders.IExecutionReport> _idtoExecRep = new System.Collections.Generic.Dictionary<string, welvoro.model.com.financial.orders.IExecutionReport>();
		private System.Collections.Generic.Dictionary<string, long> _idToCumQty = new System.Collections.Generic.Dictionary<string, long>();
		private System.Collections.Generic.Dictionary<string, long> _idToOrdQty = new System.Collections.Generic.Dictionary<string, long>();
		/// <summary>
		/// Acts as a toggle per agent order id in CheckSlaps: the first terminal report adds the
		/// id, the second removes it and drops the id from _sessionToAgentOrdID.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string> _acksForIds = new System.Collections.Generic.Dictionary<string, string>();
		/// <summary>
		/// Static, so it is shared by every market: it guards the id counter and also serialises
		/// logon and logout across all instances.
		/// </summary>
		protected static readonly System.Object _marketLock = new System.Object();
		protected static int _marketIdx = 0;
		/// <summary>
		/// Each message handler bumps its own counter here; exposed read-only through
		/// MarketCounters.
		/// </summary>
		protected MarketCounters _marketCounters = new MarketCounters();
		/// <summary>
		/// Receives fills of passive (non market) orders from ProcessFill.
		/// </summary>
		PassiveOrderFillsProcessor _passiveOrderFillsProcessor;
		protected welvoro.model.com.io.IHighFrequencyEventProcessor _highFrequencyEventProcessor;
		protected bool _isReadyForAction;
		/// <summary>
		/// Field initialisers have already run, so _marketId is assigned before the fill processor
		/// is given this instance.
		/// </summary>
		public Market () {
			_passiveOrderFillsProcessor = new PassiveOrderFillsProcessor(this);
		}
		/// <summary>
		/// Locks the static lock because _marketIdx is shared by all instances; two markets built
		/// at once still get distinct ids.
		/// </summary>
		public static System.String AssignMarketId () {
			lock (_marketLock) {
				return "M-" + _marketIdx++;
			}
		}
		public welvoro.model.com.market.IMarketCounters MarketCounters => _marketCounters;
		/// <summary>
		/// Returns the live dictionary that AttachAgent fills; a name maps to the last agent
		/// attached under it.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>> NameToAgentMap => _nameToAgentMap;
		public bool IsReadyForAction {
			get => _isReadyForAction;
			protected set => _isReadyForAction = value;
		}
		/// <summary>
		/// Only MatchingMarketID is taken from the config, and it becomes _simulationID.
		/// </summary>
		public void ProcessConfig (welvoro.model.api.com.config.parent.IMarketConfig marketConfig) {
			ProcessConfigChange(marketConfig);
		}
		public void ProcessConfigChange (welvoro.model.api.com.config.parent.IMarketConfig config) {
			_simulationID = config.MatchingMarketID;
		}
		/// <summary>
		/// Called on logout; drops definitions, instrument infos with their books and order
		/// managers, listeners and requests. Only the info map is locked here. Afterwards a new
		/// registration for any instrument sends a fresh request because both subscription maps are
		/// empty.
		/// </summary>
		public void ResetMarketData () {
			_securitiesMap.Clear();
			lock(GetInstrumentInfoMap()) {
				GetInstrumentInfoMap().Clear();
			}

			_mdEventListeners.Clear();
			_mdRequestMap.Clear();
		}
		protected System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.com.financial.securities.IInstrumentInfo> GetInstrumentInfoMap () {
			return _instrumentInfos;
		}
		/// <summary>
		/// Returns the stored instance equal to the argument, or null when the instrument was never
		/// registered by Process(IInstrument).
		/// </summary>
		public welvoro.model.api.com.financial.securities.IInstrument GetSecurityDefinition (welvoro.model.api.com.financial.securities.IInstrument instrument) {
			lock (_securitiesMap) {
				_securitiesMap.TryGetValue(instrument, out welvoro.model.api.com.financial.securities.IInstrument mappedInstrument);
				return mappedInstrument;
			}
		}
		/// <summary>
		/// Returns the live map rather than a copy; the lock covers only reading the field, so
		/// callers iterate it outside the lock.
		/// </summary>
		public System.Collections.Generic.IDictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.securities.IInstrument> GetSecurityDefinitionMap () {
			lock (_securitiesMap) {
				return _securitiesMap;
			}
		}
		/// <summary>
		/// Reads the count without taking the map lock.
		/// </summary>
		public int GetNumSecurities () {
			return _securitiesMap.Count;
		}
		/// <summary>
		/// Creates the instrument info on demand, and an empty OrderBook (constructor argument 30)
		/// when the info has none; the new book is stored, so later calls return the same book
		/// until Process replaces it.
		/// </summary>
		public welvoro.model.com.financial.marketdata.IOrderBook GetOrderBook (welvoro.model.api.com.financial.securities.IInstrument instrument) {
			welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(instrument);
			welvoro.model.com.financial.marketdata.IOrderBook book = info.OrderBook;
			if (null == book) {
				book = new welvoro.core.com.financial.marketdata.OrderBook(30);
				info.OrderBook = book;
			}

			return book;
		}
		/// <summary>
		/// Process(book) stores its clone through this, replacing whatever book the info held.
		/// </summary>
		public void SetOrderBook (welvoro.model.api.com.financial.securities.IInstrument instrument, welvoro.model.com.financial.marketdata.IOrderBook book) {
			welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(instrument);
			info.OrderBook = book;
		}
		/// <summary>
		/// A miss creates and stores a new InstrumentInfo, so every later lookup for an equal
		/// instrument returns that same object. The map is not locked here, unlike in
		/// ResetMarketData.
		/// </summary>
		public welvoro.model.com.financial.securities.IInstrumentInfo GetInstrumentInfo (welvoro.model.api.com.financial.securities.IInstrument instrument) {
			if (!_instrumentInfos.TryGetValue(instrument, out welvoro.model.com.financial.securities.IInstrumentInfo info) && !_instrumentInfos.TryGetValue(instrument, out info)) {
				info = new welvoro.core.com.financial.securities.InstrumentInfo(instrument);
				_instrumentInfos.Add(instrument, info);
			}

			return info;
		}
		/// <summary>
		/// Looks up the order manager that the instrument info keeps under the agent name.
		/// </summary>
		public welvoro.model.com.financial.orders.managers.IOrderManager OrderManagerForAgent (welvoro.model.api.com.financial.securities.IInstrument inst,
				System.String name) {
			return GetInstrumentInfo(inst)?.OrderManagerByAgent(name);
		}
		/// <summary>
		/// The first subscriber for an instrument, or any subscriber while the instrument has no
		/// active request, creates the request, gives it the next request
		/// ID, makes sure a book exists, and subscribes at the exchange. Later subscribers are only
		/// added, and duplicates are ignored. A non-null subscriber is attached as an agent either
		/// way.
		/// </summary>
		public virtual void RegisterMarketDataEventListener (welvoro.model.api.com.financial.securities.IInstrument instrument,
				welvoro.model.com.financial.marketdata.IMarketDataSubscription sub) {
			// The listener lists and the request map are both guarded by this one lock, here and
			// in the two unsubscribe methods.
			lock (_mdRequestMap) {
				// The branch is taken when no list exists yet or when the instrument has no
				// request, for example after UnsubscribeAllMarketData cleared the requests but
				// kept the lists; then the next subscriber joins the old list and a new request is
				// sent with a new id.
				if (!_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> listeners) || !_mdRequestMap.ContainsKey(instrument)) {
					if (null == listeners) {
						listeners = new System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription>();
						_mdEventListeners.Add(instrument, listeners);
					}
					if (!listeners.Contains(sub)) {
						listeners.Add(sub);
					}
					// The request is built on a clone of the instrument rather than on the
					// caller's object.
					welvoro.model.com.financial.marketdata.IMarketDataRequest request = new welvoro.core.com.financial.marketdata.MarketDataRequest(instrument.Clone());
					// Post-increment: the first request gets "1", the next "2", and numbers are
					// not reused after an unsubscribe.
					request.MDReqID = (_curMarketDataRequestId++).ToString();
					_mdRequestMap.Add(instrument, request);
					// Called for its side effect, so the instrument info and an empty book exist
					// before the first data arrives.
					GetOrderBook(instrument);
					RequestMarketData(request);
				} else if (!listeners.Contains(sub)) {
					listeners.Add(sub);
				}

				if (null != sub.Subscriber) {
					AttachAgent(sub.Subscriber);
				}
			}
		}
		/// <summary>
		/// The set ignores an agent already present; the name map overwrites, so the latest agent
		/// with a given name wins.
		/// </summary>
		void AttachAgent (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent) {
			_attachedAgents.Add(agent);
			_nameToAgentMap[agent.Name] = agent;
		}
		/// <summary>
		/// Returns null when the instrument has no active request.
		/// </summary>
		protected welvoro.model.com.financial.marketdata.IMarketDataRequest GetMarketDataRequest (welvoro.model.api.com.financial.securities.IInstrument inst) {
			_mdRequestMap.TryGetValue(inst, out welvoro.model.com.financial.marketdata.IMarketDataRequest request);
			return request;
		}
		public void UnregisterMarketDataEventListener (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener,
				welvoro.model.api.com.financial.securities.IInstrument instrument) {
			lock (_mdRequestMap) {
				if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
					// Removal relies on a fresh subscription wrapping the same agent comparing
					// equal to the registered one.
					welvoro.model.com.financial.marketdata.IMarketDataSubscription sub = new welvoro.core.com.financial.marketdata.MarketDataSubscription(listener);
					// Only when this removal empties the list is the stored request switched to
					// UNSUBSCRIBE and sent, and the list entry dropped; while other subscribers
					// remain the exchange subscription stays.
					if (eventListeners.Remove(sub) && eventListeners.Count == 0) {
						if (_mdRequestMap.TryGetValue(instrument, out welvoro.model.com.financial.marketdata.IMarketDataRequest request)) {
							request.SubscriptionRequestType = welvoro.model.com.financial.marketdata.enums.SubscriptionRequestTypeEnum.UNSUBSCRIBE;
							RequestMarketData(request);
						}

						_mdEventListeners.Remove(instrument);
					}
				}

				// The agent leaves _attachedAgents whatever the list outcome, so
				// ProcessAllAgentEvents stops driving it; its name stays in NameToAgentMap.
				if (null != listener) {
					_attachedAgents.Remove(listener);
				}
			}
		}
		/// <summary>
		/// Sends UNSUBSCRIBE for every active request, then empties the request map; the listener
		/// lists are kept, so a later registration re-requests (see
		/// RegisterMarketDataEventListener).
		/// </summary>
		public void UnsubscribeAllMarketData () {
			lock (_mdRequestMap) {
				foreach (welvoro.model.com.financial.marketdata.IMarketDataRequest request in _mdRequestMap.Values) {
					request.SubscriptionRequestType = welvoro.model.com.financial.marketdata.enums.SubscriptionRequestTypeEnum.UNSUBSCRIBE;
					RequestMarketData(request);
				}

				_mdRequestMap.Clear();
			}
		}
		/// <summary>
		/// The status is set on the incoming book before cloning so the clone carries it; only the
		/// clone is stored and sent, leaving the caller free to reuse its book. The book counter
		/// and the stored book are updated even when hasInstLatencies makes the method return
		/// before any agent is told.
		/// </summary>
		public void Process (welvoro.model.com.financial.marketdata.IOrderBook book,
				welvoro.model.api.com.financial.securities.IInstrument instrument, long timeStamp, bool hasInstLatencies = false) {
			SetBookStatus(book, instrument);
			welvoro.model.com.financial.marketdata.IOrderBook clone = CloneBook(book);
			SetOrderBook(instrument, clone);
			CheckSlaps(instrument, clone);
			_marketCounters._orderBooks++;
			welvoro.model.com.agent.events.IAgentEvent agentEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, welvoro.model.com.agent.enums.AgentEventTypeEnum.BOOK, instrument, clone);
			bool eventQueued = false;
			if (hasInstLatencies) {
				return;
			}

			// Every subscriber with an agent gets the same event object; a subscription with no
			// agent only sets the flag.
			if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
				foreach (welvoro.model.com.financial.marketdata.IMarketDataSubscription sub in eventListeners) {
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener = sub.Subscriber;
					if (null == listener) {
						eventQueued = true;
					} else {
						EnqueueAgentEvent(listener, agentEvent);
					}
				}

				if (eventQueued) {
					_ = _highFrequencyEventProcessor;
				}
			}
		}
		/// <summary>
		/// Delivers straight to one agent: the book is cloned and queued, then the agent is asked
		/// to process its queue at once. Nothing is stored and no counter changes.
		/// </summary>
		public void Process (welvoro.model.com.financial.marketdata.IOrderBook book, welvoro.model.api.com.financial.securities.IInstrument instrument,
				long timeStamp, welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent) {
			welvoro.model.com.financial.marketdata.IOrderBook thisBook = CloneBook(book);
			welvoro.model.com.agent.events.IAgentEvent agentEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, welvoro.model.com.agent.enums.AgentEventTypeEnum.BOOK, instrument, thisBook);
			EnqueueAgentEvent(agent, agentEvent);
			agent.ProcessAgentEvents();
		}
		protected welvoro.model.com.financial.marketdata.IOrderBook CloneBook (welvoro.model.com.financial.marketdata.IOrderBook book) {
			return book.Clone();
		}
		/// <summary>
		/// A status from the last security status message overrides the book's own; without one,
		/// Unknown is set only when the book carries no status.
		/// </summary>
		void SetBookStatus (welvoro.model.com.financial.marketdata.IOrderBook book, welvoro.model.api.com.financial.securities.IInstrument instrument) {
			welvoro.model.com.financial.securities.enums.SecurityTradingStatusEnum securityTradingStatus = null;
			if (_instToTradingStatusMap.TryGetValue(instrument, out securityTradingStatus)) {
				book.SecurityTradingStatus = securityTradingStatus;
			} else if (null == book.SecurityTradingStatus) {
				book.SecurityTradingStatus = welvoro.model.com.financial.securities.enums.SecurityTradingStatusEnum.Unknown;
			}
		}
		/// <summary>
		/// Every event queued by this class goes through here to the agent's own queue.
		/// </summary>
		public void EnqueueAgentEvent (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent, welvoro.model.com.agent.events.IAgentEvent agentEvent) {
			agent.EnqueueEvent(agentEvent);
		}
		/// <summary>
		/// The event is added to the instrument's time and sales history and counted before the
		/// latency check, so it is kept even when no agent is told.
		/// </summary>
		public void Process (welvoro.model.com.financial.marketdata.ITimeAndSales timeAndSales,
				welvoro.model.api.com.financial.securities.IInstrument instrument, long timeStamp,
				bool hasInstrumentLatencies = false) {
			welvoro.model.com.agent.events.IAgentEvent agentEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp,
					welvoro.model.com.agent.enums.AgentEventTypeEnum.TIME_AND_SALE, instrument, timeAndSales);
			_marketCounters._timeAndSales++;
			GetInstrumentInfo(instrument).AddTSEvent(agentEvent);
			if (hasInstrumentLatencies) {
				return;
			}

			if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
				bool eventQueued = false;
				foreach (welvoro.model.com.financial.marketdata.IMarketDataSubscription sub in eventListeners) {
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener = sub.Subscriber;
					if (null == listener) {
						eventQueued = true;
						continue;
					}

					EnqueueAgentEvent(listener, agentEvent);
				}

				if (eventQueued) {
					_ = _highFrequencyEventProcessor;
				}
			}
		}
		/// <summary>
		/// Queues to the given agent only and makes it process at once; the event is not stored on
		/// the instrument and not counted.
		/// </summary>
		public void Process (welvoro.model.com.financial.marketdata.ITimeAndSales timeAndSales,
				welvoro.model.api.com.financial.securities.IInstrument instrument, long timeStamp,
				welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent) {
			welvoro.model.com.agent.events.IAgentEvent agentEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp,
					welvoro.model.com.agent.enums.AgentEventTypeEnum.TIME_AND_SALE, instrument, timeAndSales);
			EnqueueAgentEvent(agent, agentEvent);
			agent.ProcessAgentEvents();
		}
		/// <summary>
		/// Heartbeats and other market events are counted separately. With an instrument the event
		/// goes to its subscribers; with a null instrument it goes to every agent that
		/// AgentConfigManager lists as running, with no state check and no subscription needed.
		/// </summary>
		public void Process (welvoro.model.api.com.financial.marketdata.AMMarketEvent mEvent, welvoro.model.api.com.financial.securities.IInstrument instrument, long timeStamp) {
			welvoro.model.com.agent.events.IAgentEvent agentEvent =
				new welvoro.core.com.agent.events.AgentEvent(this,
					timeStamp,
					welvoro.model.com.agent.enums.AgentEventTypeEnum.MARKET_EVENT, instrument, mEvent);
			if (mEvent.MarketEventType == welvoro.model.api.com.financial.marketdata.marketevent.MarketEventType.HEARTBEAT) {
				_marketCounters._heartbeats++;
			} else {
				_marketCounters._marketEvents++;
			}

			if (null != instrument) {
				if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
					bool eventQueued = false;
					foreach (welvoro.model.com.financial.marketdata.IMarketDataSubscription sub in eventListeners) {
						welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener = sub.Subscriber;
						if (null == listener) {
							eventQueued = true;
							continue;
						}

						EnqueueAgentEvent(listener, agentEvent);
					}

					if (eventQueued) {
						_ = _highFrequencyEventProcessor;
					}
				}
			} else {
				foreach (welvoro.model.com.agent.IAgentThread agentThread in welvoro.core.com.agent.managers.AgentConfigManager.Instance.GetRunningAgents()) {
					EnqueueAgentEvent(agentThread.Agent, agentEvent);
				}
			}
		}
		/// <summary>
		/// Goes to the instrument's subscribers only; no counter is kept for these.
		/// </summary>
		public void Process (welvoro.model.com.financial.marketdata.ISessionHighLow highLow, welvoro.model.api.com.financial.securities.IInstrument instrument, long timeStamp) {
			welvoro.model.com.agent.events.IAgentEvent agentEvent =
				new welvoro.core.com.agent.events.AgentEvent(this, timeStamp,
					welvoro.model.com.agent.enums.AgentEventTypeEnum.SESSION_HIGH_LOW, instrument, highLow);
			if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
				bool eventQueued = false;
				foreach (welvoro.model.com.financial.marketdata.IMarketDataSubscription sub in eventListeners) {
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener = sub.Subscriber;
					if (null == listener) {
						eventQueued = true;
						continue;
					}

					EnqueueAgentEvent(listener, agentEvent);
				}

				if (eventQueued) {
					_ = _highFrequencyEventProcessor;
				}
			}
		}
		/// <summary>
		/// TransactTime is overwritten with this market's clock first. Pending acknowledgements
		/// return before the report counter. An AvgPx of 0 takes LastPx, so a first fill at 101.5
		/// reports an average of 101.5. CheckSlaps runs for every counted report and returns true
		/// when it matched a market order. Any exception is printed and rethrown to the caller.
		/// </summary>
		protected void Process (welvoro.model.com.financial.orders.IExecutionReport erm) {
			try {
				erm.TransactTime = GetClock().GetMilliTime();
				welvoro.model.com.financial.orders.enums.ExecTypeEnum execType = erm.ExecType;
				if (execType == welvoro.model.com.financial.orders.enums.ExecTypeEnum.PENDING_NEW ||
						execType == welvoro.model.com.financial.orders.enums.ExecTypeEnum.PENDING_CANCELED ||
						execType == welvoro.model.com.financial.orders.enums.ExecTypeEnum.PENDING_REPLACE) {
					return;
				}

				_marketCounters._execReports++;
				if (erm.AvgPx.Equals(0)) {
					erm.AvgPx = erm.LastPx;
				}

				welvoro.model.api.com.financial.securities.IInstrument inst = erm.Instrument;
				welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(inst);
				bool slapFill = CheckSlaps(erm);
				welvoro.model.com.financial.orders.managers.IOrderManager om = info.OrderManagerByAgent(erm.OriginatingAgent);
				switch (execType.innerEnumValue) {
					// These types only reach the UI, and not when a market order matched.
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.PENDING_CANCEL:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.REPLACED:
						if (!slapFill) {
							SendERMtoUI(erm);
						}
						break;
					// After the manager records the cancel, the passive check runs again, so a
					// cancelled order's quantity is requested anew if the agent's target still
					// wants it; e.g. target 10 at a tick with a 4 lot cancelled and 6 live queues
					// a new 4 lot.
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.CANCELED:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.EXPIRED:
						om.ProcessCancel(erm);

						if (!slapFill) {
							ErmPassiveOrdersCheck(erm.OriginatingAgent, info);
							SendERMtoUI(erm);
						}
						break;
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.FILL:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.PARTIAL_FILL:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.TRADE:
						// The slap result is passed as the isMarketOrder flag, so a report matched
						// to a market order skips the passive fill processor.
						ProcessFill(erm, slapFill, true, null);
						break;
					// A reject only updates the manager and the reject counter; no passive check
					// follows.
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.REJECTED:
						om.ProcessNewOrderReject(erm);
						_marketCounters._orderRejects++;
						break;
					// An acknowledged order changes live quantity, so targets are compared again
					// after the manager records it.
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.NEW:
						om.ProcessNew(erm);

						ErmPassiveOrdersCheck(erm.OriginatingAgent, info);
						SendERMtoUI(erm);
						break;
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.REPLACE:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.RESTATED:
						om.ProcessReplace(erm);

						ErmPassiveOrdersCheck(erm.OriginatingAgent, info);
						SendERMtoUI(erm);
						break;
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.CALCULATED:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.STOPPED:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.UNKNOWN:
					case welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.ORDER_STATUS:
						break;
					// Any ExecType not listed throws, and the catch block above prints and
					// rethrows it.
					default:
						throw new System.ArgumentOutOfRangeException();
				}
			} catch (System.Exception e) {
				System.Console.WriteLine(e);
				throw;
			}
		}
		/// <summary>
		/// Counts the reject, lets the agent's order manager process it, then reruns the passive
		/// check so targets are compared against the restored order state.
		/// </summary>
		protected void Process (welvoro.model.com.financial.orders.ICancelReject crm) {
			try {
				_marketCounters._cancelRejects++;
				welvoro.model.api.com.financial.securities.IInstrument inst = crm.Instrument;
				_ = GetInstrumentInfo(inst).OrderManagerByAgent(crm.OriginatingAgent).ProcessCancelReject(crm).ExecutionReport;
				_ = crm.OrigClOrdID;
				ErmPassiveOrdersCheck(crm.OriginatingAgent, GetInstrumentInfo(inst));
			} catch (System.Exception e) {
				System.Console.WriteLine(e);
				throw;
			}
		}
		protected void SendERMtoUI (welvoro.model.com.financial.orders.IExecutionReport erm) {
		}
		/// <summary>
		/// Report handlers go through here to rerun the passive comparison for one agent and
		/// instrument.
		/// </summary>
		protected void ErmPassiveOrdersCheck (System.String agent, welvoro.model.com.financial.securities.IInstrumentInfo info) {
			CheckPassiveOrders(agent, info);
		}
		protected void SendNewOrders (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source,
				welvoro.model.com.financial.securities.IInstrumentInfo info, welvoro.model.api.com.financial.marketdata.SideEnum side,
				System.Collections.Generic.List<QtyAtTicks> queuedNewOrders) {
			SendNewOrders(source.Name, info, side, queuedNewOrders);
		}
		/// <summary>
		/// Each queued entry becomes a LIMIT order at its tick's price, with _defaultTIF and the
		/// market's trader. An exception is printed and rethrown, so the remaining entries in the
		/// list are not sent.
		/// </summary>
		protected void SendNewOrders (System.String source, welvoro.model.com.financial.securities.IInstrumentInfo info,
				welvoro.model.api.com.financial.marketdata.SideEnum side,
				System.Collections.Generic.List<QtyAtTicks> queuedNewOrders) {
			foreach (QtyAtTicks qat in queuedNewOrders) {
				welvoro.model.api.com.financial.securities.IInstrument inst = info.Instrument;
				welvoro.core.com.financial.orders.NewOrderSingle nos = new welvoro.core.com.financial.orders.NewOrderSingle(inst, GetTrader(),
						side, welvoro.model.com.financial.orders.enums.OrdTypeEnum.LIMIT, qat.GetReqdChgQty(), inst.ConvertTicksToPrice(qat.GetTicks()),
						qat.GetTicks(), _defaultTIF, source);
				try {
					NewOrder(nos);
				} catch (System.Exception e) {
					System.Console.WriteLine(e);
					throw;
				}
			}
		}
		void NewOrder (welvoro.model.com.financial.orders.INewOrderSingle nos) {
			NewOrder(nos, null);
		}
		/// <summary>
		/// The ClOrdID is assigned before SendNewOrder so the order manager records the order under
		/// its final id.
		/// </summary>
		void NewOrder (welvoro.model.com.financial.orders.INewOrderSingle nos, welvoro.model.com.financial.orders.IMarketOrder marketOrder) {
			nos.ClOrdID = GetNextOrderId();
			nos.TransactTime = GetClock().GetMilliTime();
			SendNewOrder(nos, marketOrder);
		}
		/// <summary>
		/// A plain order goes to the agent's order manager, while a market order is registered with
		/// its MarketOrderManager instead. The new order counter moves only after NewOrderImpl
		/// returns without throwing.
		/// </summary>
		void SendNewOrder (welvoro.model.com.financial.orders.INewOrderSingle nos, welvoro.model.com.financial.orders.IMarketOrder marketOrder) {
			try {
				welvoro.model.api.com.financial.securities.IInstrument inst = nos.Instrument;
				welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(inst);
				if (null == marketOrder) {
					info.OrderManagerByAgent(nos.OriginatingAgent).AddOrder(nos);
				} else {
					info.OrderManagerByAgent(nos.OriginatingAgent).MarketOrderManager.AddNewMarketOrder(marketOrder);
				}

				NewOrderImpl(nos);
				_marketCounters._newOrders++;
			} catch (System.Exception e) {
				System.Console.WriteLine(e);
				throw;
			}
		}
		protected void CheckPassiveOrders (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source,
				welvoro.model.com.financial.securities.IInstrumentInfo info) {
			CheckPassiveOrders(source.Name, info);
		}
		/// <summary>
		/// Both sides are adjusted first, bids before asks, which may send cancels and replaces;
		/// new orders for bids and then asks are sent only after both passes. The agent must have
		/// passive orders stored for this instrument.
		/// </summary>
		protected virtual void CheckPassiveOrders (System.String source, welvoro.model.com.financial.securities.IInstrumentInfo info) {
			welvoro.model.api.com.financial.orders.AMPassiveOrders passiveOrders = info.PassiveOrdersByAgent(source);
			System.Collections.Generic.List<QtyAtTicks> newBidOrders = AdjustOrders(source, info, passiveOrders.Bids, welvoro.model.api.com.financial.marketdata.SideEnum.BUY);
			System.Collections.Generic.List<QtyAtTicks> newAskOrders = AdjustOrders(source, info, passiveOrders.Asks, welvoro.model.api.com.financial.marketdata.SideEnum.SELL);
			SendNewOrders(source, info, welvoro.model.api.com.financial.marketdata.SideEnum.BUY, newBidOrders);
			SendNewOrders(source, info, welvoro.model.api.com.financial.marketdata.SideEnum.SELL, newAskOrders);
		}
		protected System.Collections.Generic.List<QtyAtTicks> AdjustOrders (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source,
				welvoro.model.com.financial.securities.IInstrumentInfo info, C5.TreeDictionary<long, long> orderSet,
				welvoro.model.api.com.financial.marketdata.SideEnum side) {
			return AdjustOrders(source.Name, info, orderSet, side);
		}
		/// <summary>
		/// Works on a clone of the level map so visited levels can be removed; whatever remains has
		/// live orders but no target tick and is cancelled. E.g. targets {100:10} against levels
		/// 100 (6 active) and 99 (5 active) queue a new 4 lot at 100 and cancel everything live at
		/// 99.
		/// </summary>
		protected System.Collections.Generic.List<QtyAtTicks> AdjustOrders (System.String source, welvoro.model.com.financial.securities.IInstrumentInfo info,
				C5.TreeDictionary<long, long> orderSet, welvoro.model.api.com.financial.marketdata.SideEnum side) {
			welvoro.model.com.financial.orders.managers.IOrdersAtLevelMap ordersAtLevel = info.OrderManagerByAgent(source).GetLevelOrdersMap(side);
			System.Collections.Generic.List<QtyAtTicks> queuedNewOrders = new System.Collections.Generic.List<QtyAtTicks>();
			System.Collections.Generic.IDictionary<long, welvoro.model.com.financial.orders.managers.IOrdersAtLevel> ordersAtLevelClone = ordersAtLevel.Clone();
			long curTime = GetClock().GetMilliTime();
			foreach (C5.KeyValuePair<long, long> item in orderSet) {
				long ticks = item.Key;
				long targetQty = item.Value;
				AdjustQtyAtTickLevel(targetQty, ordersAtLevelClone, ticks, queuedNewOrders, info.Instrument);
			}

			System.Collections.Generic.IDictionary<long, welvoro.model.com.financial.orders.managers.IOrdersAtLevel> ordersAtLevelLeftOver = ordersAtLevelClone;
			if (ordersAtLevelLeftOver.Count > 0) {
				System.Collections.Generic.IEnumerable<long> keys;
				// For BUY the leftover levels are cancelled in reversed key order, for SELL in the
				// order the keys are returned.
				if (side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY) {
					keys = System.Linq.Enumerable.Reverse<long>(ordersAtLevelLeftOver.Keys);
				} else {
					System.Collections.Generic.IEnumerable<long> tmpKeys = ordersAtLevelLeftOver.Keys;
					keys = tmpKeys;
				}

				foreach (long ticks in keys) {
					welvoro.model.com.financial.orders.managers.IOrdersAtLevel level = ordersAtLevelLeftOver[ticks];
					_ = CancelAllOrdersAtLevel(level);
				}
			}
			if (queuedNewOrders.Count == 0) {
				return new System.Collections.Generic.List<QtyAtTicks>();
			}

			return queuedNewOrders;
		}
		/// <summary>
		/// Only LIVE orders are cancelled; orders in any other state are left. A failing cancel is
		/// printed and rethrown, ending the walk.
		/// </summary>
		bool CancelAllOrdersAtLevel (welvoro.model.com.financial.orders.managers.IOrdersAtLevel level) {
			bool sentOrders = false;
			foreach (welvoro.model.com.financial.orders.managers.IOrderWrapper order in level) {
				if (order.OrderState == welvoro.model.com.financial.orders.managers.OrderStateEnum.LIVE) {
					welvoro.core.com.financial.orders.OrderCancel oc = new welvoro.core.com.financial.orders.OrderCancel(order.NewOrderSingle.Trader, order.ExecutionReport);
					try {
						CancelOrder(oc, order);
						sentOrders = true;
					} catch (System.Exception e) {
						System.Console.WriteLine(e);
						throw;
					}
				}
			}

			return sentOrders;
		}
		/// <summary>
		/// Pending quantity counts toward the target, but only live orders are reduced. Worked
		/// case: target 10, active 6, pending 2 gives a new 2 lot. Target 3, active 8 gives a
		/// reduction of 5: walking back from LastOrder, a live 4 lot is cancelled (1 left), then a
		/// live 4 lot is replaced down by 1.
		/// </summary>
		bool AdjustQtyAtTickLevel (long targetQty, System.Collections.Generic.IDictionary<long, welvoro.model.com.financial.orders.managers.IOrdersAtLevel> ordersAtLevelClone, long ticks,
				System.Collections.Generic.List<QtyAtTicks> queuedNewOrders, welvoro.model.api.com.financial.securities.IInstrument inst) {
			bool sentOrders = false;
			long activeQty = 0;
			long pendingQty = 0;
			// The level is removed from the clone so AdjustOrders does not later cancel it as
			// leftover.
			if (ordersAtLevelClone.TryGetValue(ticks, out welvoro.model.com.financial.orders.managers.IOrdersAtLevel currentLevel)) {
				activeQty = currentLevel.ActiveQty;
				pendingQty = currentLevel.PendingQty;
				ordersAtLevelClone.Remove(ticks);
			}

			long qtyChange = targetQty - activeQty - pendingQty;
			// A null list disables new orders and only reductions are made.
			if (qtyChange > 0 && null != queuedNewOrders) {
				QtyAtTicks qat = new QtyAtTicks(qtyChange, ticks);
				queuedNewOrders.Add(qat);
			} else if (qtyChange < 0) {
				qtyChange *= -1;
				if (activeQty > 0) {
					// With only pending quantity at the level, activeQty is 0 and nothing is
					// reduced.
					for (welvoro.model.com.financial.orders.managers.IOrderWrapper order = currentLevel.LastOrder; null != order && qtyChange > 0; order = getNextOrderForQtyReduction(order, inst)) {
						if (order.OrderState == welvoro.model.com.financial.orders.managers.OrderStateEnum.LIVE) {
							long orderQty = order.Quantity;
							welvoro.model.com.financial.orders.IExecutionReport erm = order.ExecutionReport;
							if (orderQty <= qtyChange) {
								welvoro.model.com.financial.orders.IOrderCancel oc = new welvoro.core.com.financial.orders.OrderCancel(order.NewOrderSingle.Trader, erm);
								// Failures are discarded here so the walk goes on, and the order's
								// quantity is still counted as removed.
								try {
									CancelOrder(oc, order);
								} catch (System.Exception) {
								}

								sentOrders = true;
								qtyChange -= orderQty;
							} else {
								// The replace asks for the report's OrderQty minus what is still
								// to be removed; e.g. OrderQty 4 and 1 to remove gives 3.
								long reducedQty = erm.OrderQty - qtyChange;
								welvoro.model.com.financial.orders.IOrderReplace or = new welvoro.core.com.financial.orders.OrderReplace(order.NewOrderSingle.Trader, erm, reducedQty);
								try {
									ReplaceOrder(or, order);
								} catch (System.Exception) {
								}

								sentOrders = true;
								qtyChange = 0;
							}

							if (qtyChange == 0) {
								break;
							}
						}
					}
				}
			}

			return sentOrders;
		}
		/// <summary>
		/// The order manager records the replace before ReplaceOrderImpl sends it, and the replace
		/// counter moves only after the send returns.
		/// </summary>
		protected void ReplaceOrder (welvoro.model.com.financial.orders.IOrderReplace or, welvoro.model.com.financial.orders.managers.IOrderWrapper order) {
			if (_modifyOrderUsesNewOrderId) {
				or.ClOrdID = GetNextOrderId();
			} else {
				or.ClOrdID = or.OrigClOrdID;
			}

			or.TransactTime = GetClock().GetMilliTime();
			welvoro.model.api.com.financial.securities.IInstrument inst = or.Instrument;
			GetInstrumentInfo(inst).OrderManagerByAgent(or.OriginatingAgent).ReplaceOrder(order, or);
			ReplaceOrderImpl(or);
			_marketCounters._orderReplaces++;
		}
		/// <summary>
		/// A cancel always gets a fresh ClOrdID, whatever _modifyOrderUsesNewOrderId says.
		/// </summary>
		protected void CancelOrder (welvoro.model.com.financial.orders.IOrderCancel oc, welvoro.model.com.financial.orders.managers.IOrderWrapper order) {
			oc.ClOrdID = GetNextOrderId();
			oc.TransactTime = GetClock().GetMilliTime();
			welvoro.model.api.com.financial.securities.IInstrument inst = oc.Instrument;
			GetInstrumentInfo(inst).OrderManagerByAgent(oc.OriginatingAgent).CancelOrder(order, oc);
			CancelOrderImpl(oc);
			_marketCounters._orderCancels++;
		}
		/// <summary>
		/// Steps to the previous order in the level's linked list, so reductions walk backward from
		/// LastOrder; protected for subclasses to reuse.
		/// </summary>
		protected welvoro.model.com.financial.orders.managers.IOrderWrapper getNextOrderForQtyReduction (welvoro.model.com.financial.orders.managers.IOrderWrapper lastOrder,
				welvoro.model.api.com.financial.securities.IInstrument inst) {
			return lastOrder.DLL_prev;
		}
		/// <summary>
		/// Every call counts a fill. With updateOrderManager the agent's manager records it. A non
		/// market fill goes either to all interested parties through SendFills or, with a target
		/// agent, only to that agent with the price converted to ticks. The result is always false.
		/// </summary>
		bool ProcessFill (welvoro.model.com.financial.orders.IExecutionReport erm, bool isMarketOrder,
				bool updateOrderManager, welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> targetAgent) {
			_marketCounters._fills++;
			welvoro.model.api.com.financial.securities.IInstrument inst = erm.Instrument;
			welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(inst);
			if (updateOrderManager) {
				info.OrderManagerByAgent(erm.OriginatingAgent).ProcessFill(erm);
			}

			if (!isMarketOrder) {
				if (null == targetAgent) {
					_passiveOrderFillsProcessor.SendFills(erm);
				} else {
					_passiveOrderFillsProcessor.SendErmToStrategy(erm.Instrument, erm.LastShares,
							targetAgent, erm, erm.Instrument.ConvertPriceToTicks(erm.Price), false);
				}
			}

			return false;
		}
		/// <summary>
		/// A missing currency is set to "USD" before the duplicate check, so a duplicate is also
		/// changed; it then returns false. A new instrument is bound to this market, stored, given
		/// an info and counted, and a SECURITY_DEFINITION event goes to running agents listening to
		/// its matching market id.
		/// </summary>
		public bool Process (welvoro.model.api.com.financial.securities.IInstrument instrument) {
			lock (_securitiesMap) {
				if (instrument.Currency == null) {
					instrument.Currency = "USD";
				}

				if (_securitiesMap.ContainsKey(instrument)) {
					return false;
				}

				assignMarketIfNullOrNotThis(instrument);
				_securitiesMap.Add(instrument, instrument);
				GetInstrumentInfo(instrument);
				_marketCounters._securityDefinitions++;
				EnqueueToAllRunningAgents(welvoro.model.com.agent.enums.AgentEventTypeEnum.SECURITY_DEFINITION, instrument, instrument);
			}

			return true;
		}
		/// <summary>
		/// The instrument is bound to this market; a null status keeps the previously stored one.
		/// The event is stamped with nano time and goes to subscribers with an agent only.
		/// </summary>
		protected void Process (welvoro.model.com.financial.securities.ISecurityStatus ssm) {
			welvoro.model.api.com.financial.securities.IInstrument instrument = ssm.Instrument;
			assignMarketIfNullOrNotThis(instrument);
			welvoro.model.com.financial.securities.enums.SecurityTradingStatusEnum securityTradingStatus = null;
			if ((securityTradingStatus = ssm.SecurityTradingStatus) != null) {
				_instToTradingStatusMap[instrument] = securityTradingStatus;
			}

			long timeStamp = GetClock().GetNanoTime();
			welvoro.model.com.agent.events.IAgentEvent agentEvent =
				new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, welvoro.model.com.agent.enums.AgentEventTypeEnum.SECURITY_STATUS, instrument, ssm);
			if (_mdEventListeners.TryGetValue(instrument, out System.Collections.Generic.List<welvoro.model.com.financial.marketdata.IMarketDataSubscription> eventListeners)) {
				foreach (welvoro.model.com.financial.marketdata.IMarketDataSubscription sub in eventListeners) {
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> listener = sub.Subscriber;
					if (null != listener) {
						EnqueueAgentEvent(listener, agentEvent);
					}
				}
			}
		}
		/// <summary>
		/// Runs under the static lock shared by all markets; nothing changes unless LoggedIn() is
		/// true, in which case the market becomes READY and the engine is notified.
		/// </summary>
		protected void ProcessLogon () {
			lock (_marketLock) {
				if (LoggedIn()) {
					MarketState = welvoro.model.api.com.market.MarketStateEnum.READY;
					Engine.SendNotification(new welvoro.core.com.engine.MarketEventNotification(Name, MarketState));
				}
			}
		}
		/// <summary>
		/// Marks the market NOT_READY and clears all market data before notifying, so listeners see
		/// the state after the reset.
		/// </summary>
		public void ProcessLogout () {
			lock (_marketLock) {
				MarketState = welvoro.model.api.com.market.MarketStateEnum.NOT_READY;
				ResetMarketData();
				Engine.SendNotification(new welvoro.core.com.engine.MarketEventNotification(Name, MarketState));
			}
		}
		/// <summary>
		/// One event object is shared by all recipients. Only agents in the RUNNING state get it,
		/// and with an instrument only those listening to its FungibleAsset's MatchingMarketID.
		/// </summary>
		void EnqueueToAllRunningAgents (welvoro.model.com.agent.enums.AgentEventTypeEnum eventType, welvoro.model.api.com.financial.securities.IInstrument instrument, System.Object msg) {
			long timeStamp = GetClock().GetNanoTime();
			welvoro.core.com.agent.events.AgentEvent agentEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, eventType, instrument, msg);
			foreach (welvoro.core.com.agent.AgentThread agentThread in welvoro.core.com.agent.managers.AgentConfigManager.Instance.GetRunningAgents()) {
				if (agentThread.Agent.CurrentState == welvoro.model.com.agent.enums.AgentStateEnum.RUNNING) {
					if (null == instrument || agentThread.Agent.IsStrategyListeningToSimulationId(instrument.FungibleAsset.MatchingMarketID)) {
						EnqueueAgentEvent(agentThread.Agent, agentEvent);
					}
				}
			}
		}
		/// <summary>
		/// Drives processing of queued events for every agent attached by a subscription or passive
		/// orders.
		/// </summary>
		protected void ProcessAllAgentEvents () {
			foreach (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent in _attachedAgents) {
				agent.ProcessAgentEvents();
			}
		}
		/// <summary>
		/// Either test true means the instrument's market is not this one, which is then set.
		/// </summary>
		protected void assignMarketIfNullOrNotThis (welvoro.model.api.com.financial.securities.IInstrument inst) {
			if (null == inst.Market || !ReferenceEquals(inst.Market, this)) {
				inst.Market = this;
			}
		}
		/// <summary>
		/// Convenience overload with no explicit trader, so the market's own trader is used.
		/// </summary>
		public welvoro.model.com.financial.orders.managers.IMarketOrderWrapper PlaceMarketOrderOrder (
				welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source, welvoro.model.api.com.financial.securities.IInstrument instrument,
				long qty, welvoro.model.api.com.financial.orders.MarketOrderMethod method, long methodParam, welvoro.model.com.financial.marketdata.IOrderBook book, System.String comment) {
			return PlaceMarketOrderOrder(source, instrument, qty, method, methodParam, book, null, comment);
		}
		/// <summary>
		/// Returns null for a zero quantity, after counting it. The sign of qty picks the side and
		/// its absolute value the size, so -5 sells 5. Any exception, including a missing book or
		/// one-sided book, is turned into an ORDER_REJECT event for the source and null is
		/// returned.
		/// </summary>
		public welvoro.model.com.financial.orders.managers.IMarketOrderWrapper PlaceMarketOrderOrder (
				welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source, welvoro.model.api.com.financial.securities.IInstrument instrument,
				long qty, welvoro.model.api.com.financial.orders.MarketOrderMethod method, long methodParam,
				welvoro.model.com.financial.marketdata.IOrderBook book, welvoro.model.com.agent.ITrader trader, System.String comment) {
			try {
				_marketCounters._marketOrders++;
				if (qty == 0) {
					return null;
				}

				// These methods price off the best bid or ask, so they need a book with both
				// sides.
				if (method == welvoro.model.api.com.financial.orders.MarketOrderMethod.MARKET || method == welvoro.model.api.com.financial.orders.MarketOrderMethod.AGGRESSIVE_NO_WORSE_THAN || method == welvoro.model.api.com.financial.orders.MarketOrderMethod.IOC_AGGRESSIVE_NO_WORSE_THAN || method == welvoro.model.api.com.financial.orders.MarketOrderMethod.ONE_SHOT || method == welvoro.model.api.com.financial.orders.MarketOrderMethod.ATTRACT) {
					if (null == book) {
						throw new System.Exception("No Order Book");
					}

					if (!book.HasBothSides()) {
						throw new System.Exception("Book Doesn't Have Needed Side For " + qty);
					}
				}

				double priceToUse = 0;
				welvoro.model.com.financial.orders.enums.OrdTypeEnum OrdType = welvoro.model.com.financial.orders.enums.OrdTypeEnum.LIMIT;
				welvoro.model.com.financial.orders.enums.TimeInForceEnum timeInForce = welvoro.model.com.financial.orders.enums.TimeInForceEnum.Day;
				welvoro.model.api.com.financial.marketdata.SideEnum side = qty > 0 ? welvoro.model.api.com.financial.marketdata.SideEnum.BUY : welvoro.model.api.com.financial.marketdata.SideEnum.SELL;
				// FillOrKill for PASSIVE_NO_WORSE_THAN and ONE_SHOT, ImmediateOrCancel for the two
				// IOC methods, Day for the rest.
				switch (method) {
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.PASSIVE_NO_WORSE_THAN:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.ONE_SHOT:
						timeInForce = welvoro.model.com.financial.orders.enums.TimeInForceEnum.FillOrKill;
						break;
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.IOC_AGGRESSIVE_NO_WORSE_THAN:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.IOC_PASSIVE_AT_RATE_OR_BETTER:
						timeInForce = welvoro.model.com.financial.orders.enums.TimeInForceEnum.ImmediateOrCancel;
						break;
				}

				switch (method) {
					// MARKET crosses by 1000 ticks: with tick 0.01 and best ask 100.00 a buy is
					// priced at 110.00, and it is the only method sent as OrdType MARKET.
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.MARKET:
						priceToUse = side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY ? book.BestAsk.Price + instrument.TickSize * 1000 :
							book.BestBid.Price - instrument.TickSize * 1000;
						OrdType = welvoro.model.com.financial.orders.enums.OrdTypeEnum.MARKET;
						break;
					// methodParam is a number of ticks through the touch: best ask 100.00, tick
					// 0.01 and methodParam 2 give a buy at 100.02.
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.AGGRESSIVE_NO_WORSE_THAN:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.IOC_AGGRESSIVE_NO_WORSE_THAN:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.ONE_SHOT:
						priceToUse = side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY ? book.BestAsk.Price + instrument.TickSize * methodParam :
							book.BestBid.Price - instrument.TickSize * methodParam;
						break;
					// methodParam here is an absolute price in ticks, converted straight to a
					// price.
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.PASSIVE_AT_RATE_OR_BETTER:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.IOC_PASSIVE_AT_RATE_OR_BETTER:
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.PASSIVE_NO_WORSE_THAN:
						priceToUse = instrument.ConvertTicksToPrice(methodParam);
						break;
					// ATTRACT prices away from the touch, a buy methodParam ticks below the best
					// bid.
					case welvoro.model.api.com.financial.orders.MarketOrderMethod.ATTRACT:
						priceToUse = side == welvoro.model.api.com.financial.marketdata.SideEnum.BUY ? book.BestBid.Price - instrument.TickSize * methodParam :
								book.BestAsk.Price + instrument.TickSize * methodParam;
						break;
					default:
						throw new System.ArgumentOutOfRangeException();
				}

				long orderQty = System.Math.Abs(qty);
				// Round-tripping through ticks snaps the price onto the tick grid before the order
				// is built.
				long ticks = instrument.ConvertPriceToTicks(priceToUse);
				priceToUse = instrument.ConvertTicksToPrice(ticks);
				welvoro.model.com.financial.orders.INewOrderSingle nos = new welvoro.core.com.financial.orders.NewOrderSingle(instrument, null == trader ? GetTrader() : trader,
						side, OrdType, orderQty,
						priceToUse, ticks, timeInForce, source.Name);
				welvoro.model.com.financial.orders.IMarketOrder det = new welvoro.core.com.financial.orders.MarketOrder(source, instrument,
						qty, nos, method, methodParam, comment);
				NewOrder(nos, det);
				// The wrapper is found by the ClOrdID that NewOrder assigned, in the market order
				// manager registered by SendNewOrder.
				welvoro.model.com.financial.orders.managers.IMarketOrderWrapper om = GetInstrumentInfo(instrument).OrderManagerByAgent(source.Name).MarketOrderManager.GetMarketOrder(nos.ClOrdID);
				// With a book, InsidePrice is what the book reports for the whole quantity;
				// without one it is the limit price.
				priceToUse = null != book ? book.PriceTo(qty, true) : priceToUse;
				det.InsidePrice = priceToUse;
				return om;
			} catch (System.Exception) {
				welvoro.model.com.financial.orders.IMarketOrder det = new welvoro.core.com.financial.orders.MarketOrder(source, instrument, qty, null, method, methodParam, comment);
				welvoro.core.com.agent.events.AgentEvent rejectEvent = new welvoro.core.com.agent.events.AgentEvent(this, GetClock().GetNanoTime(), welvoro.model.com.agent.enums.AgentEventTypeEnum.ORDER_REJECT, instrument, det);
				EnqueueAgentEvent(source, rejectEvent);
				return null;
			}
		}
		/// <summary>
		/// A second call while a cancel is in progress does nothing. Orders sent as OrdType MARKET
		/// cannot be cancelled and throw. Only a LIVE order is cancelled; the flag is set and the
		/// cancel sent while holding the agent's order manager lock.
		/// </summary>
		public void CancelMarketOrder (welvoro.model.com.financial.orders.managers.IMarketOrderWrapper order) {
			welvoro.model.com.financial.orders.IMarketOrder det = order.MarketOrder;
			if (det.CancelInProgress) {
				return;
			}

			welvoro.model.com.financial.orders.INewOrderSingle nos = det.Order;
			_ = nos.TimeInForce;
			if (nos.OrdType == welvoro.model.com.financial.orders.enums.OrdTypeEnum.MARKET) {
				throw new System.Exception("Can't cancel market order " + nos.ClOrdID);
			}

			if (null != order && order.OrderState == welvoro.model.com.financial.orders.managers.OrderStateEnum.LIVE) {
				welvoro.model.com.financial.orders.IOrderCancel oc = new welvoro.core.com.financial.orders.OrderCancel(order.NewOrderSingle.Trader, order.ExecutionReport);
				try {
					welvoro.model.api.com.financial.securities.IInstrument instrument = det.Inst;
					lock (GetInstrumentInfo(instrument).OrderManagerByAgent(oc.OriginatingAgent)) {
						det.CancelInProgress = true;
						CancelOrder(oc, order);
					}
				} catch (System.Exception e) {
					System.Console.WriteLine(e);
					throw;
				}
			}
		}
#region PASSIVEORDERS
		/// <summary>
		/// The first call for an agent creates its empty map and attaches the agent, so
		/// ProcessAllAgentEvents starts driving it.
		/// </summary>
		public System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders> GetPassiveOrdersForAgent (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> agent) {
			if (!GetPassiveOrdersPerAgentMap().TryGetValue(agent, out System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders> agentMap)) {
				agentMap = new System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders>();
				GetPassiveOrdersPerAgentMap().Add(agent, agentMap);
				AttachAgent(agent);
			}

			return agentMap;
		}
		public System.Collections.Generic.Dictionary<welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig>, System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders>> GetPassiveOrdersPerAgentMap () {
			return _passiveOrdersPerAgent;
		}
		/// <summary>
		/// Targets are copied into a persistent PassiveOrders object per agent and instrument, only
		/// for sides flagged as changed; the flags on the input are cleared. E.g. changed bids
		/// {100:5} with unchanged asks replace the bids and keep the old asks. The comparison then
		/// always runs for both sides.
		/// </summary>
		public virtual void SetPassiveOrders (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source,
				welvoro.model.api.com.financial.securities.IInstrument instrument, welvoro.model.api.com.financial.orders.AMPassiveOrders newPassiveOrders, bool useBatch) {
			System.Collections.Generic.Dictionary<welvoro.model.api.com.financial.securities.IInstrument, welvoro.model.api.com.financial.orders.AMPassiveOrders> map = GetPassiveOrdersForAgent(source);
			if (!map.TryGetValue(instrument, out welvoro.model.api.com.financial.orders.AMPassiveOrders currentPassiveOrders)) {
				currentPassiveOrders = new welvoro.core.com.financial.orders.PassiveOrders();
				map.Add(instrument, currentPassiveOrders);
			}

			welvoro.model.com.financial.securities.IInstrumentInfo info = GetInstrumentInfo(instrument);
			if (newPassiveOrders.BidsChanged) {
				newPassiveOrders.BidsChanged = false;
				C5.TreeDictionary<long, long> newBids = newPassiveOrders.Bids;
				C5.TreeDictionary<long, long> oBids = currentPassiveOrders.Bids;
				oBids.Clear();
				oBids.AddAll(newBids);
			}

			if (newPassiveOrders.AsksChanged) {
				newPassiveOrders.AsksChanged = false;
				C5.TreeDictionary<long, long> newAsks = newPassiveOrders.Asks;
				C5.TreeDictionary<long, long> oAsks = currentPassiveOrders.Asks;
				oAsks.Clear();
				oAsks.AddAll(newAsks);
			}

			info.SetPassiveOrdersByAgent(source.Name, currentPassiveOrders);
			CheckPassiveOrders(source, info);
		}
		/// <summary>
		/// Only the matching engine market takes agents' market events, in its order batches.
		/// </summary>
		public virtual void SetMarketEvents (welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> source,
				welvoro.model.api.com.financial.securities.IInstrument instrument, System.Collections.Generic.List<welvoro.model.api.com.financial.marketdata.AMMarketEvent> marketEvents, bool useBatch) {
			throw new System.NotSupportedException("Market events are not taken by market " + _name);
		}
#endregion
		/// <summary>
		/// Also the prefix of every ClOrdID from GetNextOrderId.
		/// </summary>
		public System.String Name { get => _name; set => _name = value; }
		public long PendingOrderTimeout { get => _pendingOrderTimeout; set => _pendingOrderTimeout = value; }
		public welvoro.model.api.com.market.MarketStateEnum MarketState { get => _marketState; set => _marketState = value; }
		protected welvoro.model.com.agent.ITrader GetTrader () {
			return _trader;
		}
		public void SetCheckPosition (bool checkPosition) {
			_checkPosition = checkPosition;
		}
		/// <summary>
		/// The engine singleton, used to announce logon and logout state changes.
		/// </summary>
		public welvoro.model.com.engine.IEngine Engine => welvoro.core.com.engine.Engine.Instance;
		public welvoro.model.com.io.IHighFrequencyEventProcessor HighFrequencyEventProcessor {
			get => _highFrequencyEventProcessor;
			set => _highFrequencyEventProcessor = value;
		}
		public void AcknowledgeTrade (welvoro.model.com.financial.orders.IExecutionReport erm, bool ack,
				bool auto) {
		}
		public welvoro.model.api.com.config.parent.IMarketConfig SessionConfig { get => _sessionConfig; set => _sessionConfig = value; }
		public bool IsMarketDataOnly { get => _isMarketDataOnly; set => _isMarketDataOnly = value; }
		/// <summary>
		/// Not locked; the counter grows by one per order, replace or cancel sent.
		/// </summary>
		public System.String GetNextOrderId () {
			return Name + (_orderIdx++);
		}
		/// <summary>
		/// Same count as GetNumSecurities.
		/// </summary>
		public int GetNumSecDefs () {
			return _securitiesMap.Count;
		}
		public bool IgnoreLegFills { get => _ignoreLegFills; set => _ignoreLegFills = value; }
		public bool AddTimeToOrderID { get => _addTimeToOrderId; set => _addTimeToOrderId = value; }
		/// <summary>
		/// Matches an execution report to a market order by OrdStatus and tells its source agent;
		/// returns true when a market order matched and false when none was found. The report's
		/// ExecAgent is set to that source's name in every matched case.
		/// </summary>
		bool CheckSlaps (welvoro.model.com.financial.orders.IExecutionReport erm) {
			welvoro.model.com.financial.orders.enums.OrdStatusEnum ordStatus = erm.OrdStatus;
			string cid = erm.ClOrdID;
			_sessionToAgentOrdID.TryGetValue(cid, out string agentOrderId);
			welvoro.model.com.financial.orders.IExecutionReport tmpErm = erm;
			welvoro.model.com.financial.orders.managers.IMarketOrderManager momanager = GetInstrumentInfo(erm.Instrument).OrderManagerByAgent(tmpErm.OriginatingAgent).MarketOrderManager;
			bool sendToAgent = true;

			switch (ordStatus.innerEnumValue) {
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.FILLED:
					// A filled market order is removed, then its filled amount grows by LastShares
					// (60 earlier plus 40 now gives 100), and the source gets a TRADE event and a
					// MARKET_ORDER_FILL event.
					welvoro.model.com.financial.orders.managers.IMarketOrderWrapper om = momanager.RemoveMarketOrder(tmpErm.ClOrdID);
					if (null == om) {
						return false;
					}

					welvoro.model.com.financial.orders.IMarketOrder det = om.MarketOrder;
					long cumQty = det.FilledAmount + tmpErm.LastShares;
					det.FilledAmount = cumQty;
					det.AvgPriceFilled = tmpErm.AvgPx;
					long timeStamp = GetClock().GetNanoTime();
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> executingAgent = det.Source;
					tmpErm.ExecAgent = executingAgent.Name;
					welvoro.core.com.agent.events.AgentEvent fillEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, welvoro.model.com.agent.enums.AgentEventTypeEnum.TRADE, null, tmpErm);
					EnqueueAgentEvent(executingAgent, fillEvent);
					welvoro.model.com.agent.events.IAgentEvent marketOrderFilledEvent = new welvoro.core.com.agent.events.AgentEvent(this, timeStamp, welvoro.model.com.agent.enums.AgentEventTypeEnum.MARKET_ORDER_FILL, det.Inst, det);
					EnqueueAgentEvent(executingAgent, marketOrderFilledEvent);
					SendERMtoUI(tmpErm);
					break;
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.CANCELED:
					string curClOrdID = tmpErm.ClOrdID;

					// On a cancel the wrapper is looked up but not removed, and the report's
					// ClOrdID becomes the agent order id when one is mapped.
					welvoro.model.com.financial.orders.managers.IMarketOrderWrapper cancelingMarketOrder = momanager.GetMarketOrder(curClOrdID);
					if (null == cancelingMarketOrder) {
						return false;
					}

					welvoro.model.com.financial.orders.IMarketOrder cancelingDetails = cancelingMarketOrder.MarketOrder;
					if (null != agentOrderId) {
						tmpErm.ClOrdID = agentOrderId;
					}

					long cumQty2 = cancelingDetails.FilledAmount + tmpErm.LastShares;

					cancelingDetails.FilledAmount = cumQty2;
					welvoro.model.com.agent.IAgent<welvoro.model.api.com.config.IAgentConfig> executingAgent2 = cancelingDetails.Source;
					tmpErm.ExecAgent = executingAgent2.Name;
					erm.ExecAgent = executingAgent2.Name;
					welvoro.model.com.agent.events.IAgentEvent fillEvent2 = new welvoro.core.com.agent.events.AgentEvent(this, GetClock().GetNanoTime(), welvoro.model.com.agent.enums.AgentEventTypeEnum.TRADE, null, tmpErm);
					EnqueueAgentEvent(executingAgent2, fillEvent2);
					SendERMtoUI(tmpErm);
					break;
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.EXPIRED:
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.REJECTED:
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.STOPPED:
					string orig = tmpErm.OrigClOrdID;
					// A missing OrigClOrdID, or the literal "0", falls back to the report's
					// ClOrdID.
					if (null == orig || orig.Equals("0")) {
						orig = tmpErm.ClOrdID;
					}

					welvoro.model.com.financial.orders.managers.IMarketOrderWrapper rejectedMarketOrder = momanager.RemoveMarketOrder(orig);
					if (null == rejectedMarketOrder) {
						return false;
					}

					welvoro.model.com.financial.orders.IMarketOrder rejectedDetails = rejectedMarketOrder.MarketOrder;
					// Of two terminal reports for one agent order id, only the first reaches the
					// agent; the second clears the stored report.
					if (null != agentOrderId) {
						if (!_idtoExecRep.TryGetValue(agentOrderId, out welvoro.model.com.financial.orders.IExecutionReport temp)) {
							_idtoExecRep.Add(agentOrderId, erm);
						} else {
							_idtoExecRep.Remove(agentOrderId);
							sendToAgent = false;
						}
					}

					if (sendToAgent) {
						rejectedDetails.AvgPriceFilled = tmpErm.AvgPx;
						welvoro.model.com.agent.events.IAgentEvent rejectedEvent = new welvoro.core.com.agent.events.AgentEvent(this, GetClock().GetNanoTime(), welvoro.model.com.agent.enums.AgentEventTypeEnum.ORDER_REJECT, rejectedDetails.Inst, rejectedDetails);
						EnqueueAgentEvent(rejectedDetails.Source, rejectedEvent);
					}

					tmpErm.ExecAgent = rejectedDetails.Source.Name;
					erm.ExecAgent = rejectedDetails.Source.Name;
					SendERMtoUI(tmpErm);
					if (null != agentOrderId) {
						if (!_acksForIds.Remove(agentOrderId)) {
							_acksForIds.Add(agentOrderId, agentOrderId);
						} else {
							_sessionToAgentOrdID.Remove(agentOrderId);
						}
					}

					break;
				// Handled like a reject, except the average fill price is not copied to the market
				// order.
				case welvoro.model.com.financial.orders.enums.OrdStatusEnum.InnerEnum.DONE_FOR_DAY:
					welvoro.model.com.financial.orders.managers.IMarketOrderWrapper doneMarketOrder = momanager.RemoveMarketOrder(tmpErm.ClOrdID);
					if (null == doneMarketOrder) {
						return false;
					}

					welvoro.model.com.financial.orders.IMarketOrder doneDetails = doneMarketOrder.MarketOrder;
					if (null != agentOrderId) {
						if (!_idtoExecRep.TryGetValue(agentOrderId, out welvoro.model.com.financial.orders.IExecutionReport doneErm)) {
							_idtoExecRep.Add(agentOrderId, erm);
						} else {
							_idtoExecRep.Remove(agentOrderId);
							sendToAgent = false;
						}
					}

					if (sendToAgent) {
						welvoro.model.com.agent.events.IAgentEvent doneEvent = new welvoro.core.com.agent.events.AgentEvent(this, GetClock().GetNanoTime(), welvoro.model.com.agent.enums.AgentEventTypeEnum.ORDER_REJECT, doneDetails.Inst, doneDetails);
						EnqueueAgentEvent(doneDetails.Source, doneEvent);
					}

					tmpErm.ExecAgent = doneDetails.Source.Name;
					erm.ExecAgent = doneDetails.Source.Name;
					SendERMtoUI(tmpErm);
					if (null != agentOrderId) {
						if (!_acksForIds.Remove(agentOrderId)) {
							_acksForIds.Add(agentOrderId, agentOrderId);
						} else {
							_sessionToAgentOrdID.Remove(agentOrderId);
						}
					}

					break;
				default:
					// Any other status tags ExecAgent, and a partial fill or trade is also added
					// to FilledAmount and sent to the agent as a TRADE. When no market order
					// matches, the report still goes to the UI and false is returned.
					string clOrdID = tmpErm.ClOrdID;
					welvoro.model.com.financial.orders.managers.IMarketOrderWrapper marketOrder = momanager.GetMarketOrder(clOrdID);
					if (null == marketOrder) {
						SendERMtoUI(tmpErm);
						return false;
					}

					welvoro.model.com.financial.orders.IMarketOrder details = marketOrder.MarketOrder;
					tmpErm.ExecAgent = details.Source.Name;
					erm.ExecAgent = details.Source.Name;
					// Only fill type reports change FilledAmount and reach the agent; other types
					// just tag ExecAgent.
					if (erm.ExecType.innerEnumValue == welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.FILL ||
							erm.ExecType.innerEnumValue == welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.PARTIAL_FILL ||
							erm.ExecType.innerEnumValue == welvoro.model.com.financial.orders.enums.ExecTypeEnum.InnerEnum.TRADE) {
						details.FilledAmount = details.FilledAmount + tmpErm.LastShares;
						welvoro.core.com.agent.events.AgentEvent partialFillEvent = new welvoro.core.com.agent.events.AgentEvent(this, GetClock().GetNanoTime(), welvoro.model.com.agent.enums.AgentEventTypeEnum.TRADE, null, tmpErm);
						EnqueueAgentEvent(details.Source, partialFillEvent);
					}
					break;
			}

			return true;
		}
		/// <summary>
		/// Returns at once when the instrument has no order managers, and stops at the first
		/// manager whose market order list is empty.
		/// </summary>
		void CheckSlaps (welvoro.model.api.com.financial.securities.IInstrument instrument, welvoro.model.com.financial.marketdata.IOrderBook book) {
			if (GetInstrumentInfo(instrument).OrderManagers.Count == 0) {
				return;
			}

			foreach (welvoro.model.com.financial.orders.managers.IOrderManager om in GetInstrumentInfo(instrument).OrderManagers.Values) {
				if (om.MarketOrderManager.IsEmpty()) {
					return;
				}

				foreach (welvoro.model.com.financial.orders.managers.IMarketOrderWrapper mow in om.MarketOrderManager.GetMarketOrders()) {
					welvoro.model.com.financial.orders.IMarketOrder mo = mow.MarketOrder;
					welvoro.model.com.financial.orders.enums.TimeInForceEnum tif = mo.Order.TimeInForce;
					if (!(null != tif && (ReferenceEquals(tif, welvoro.model.com.financial.orders.enums.TimeInForceEnum.FillOrKill) || ReferenceEquals(tif, welvoro.model.com.financial.orders.enums.TimeInForceEnum.ImmediateOrCancel)))) {
						_ = mo.Method;
					}
				}
			}
		}
	}
}
