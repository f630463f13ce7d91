/*
 * Acts as the replay-facing market in front of a matching engine market: agents send orders here,
 * and fills and market data come back from there. Init clones each configured instrument, plus a
 * generated events instrument, into an order-entry copy that is registered with the matching
 * engine. It keeps forward and reverse maps, so outgoing orders, batches and book requests use the
 * clone while execution reports and cancel rejects return with the original. Orders and market
 * events collect in one open OrderBatch until SendBatch queues it on the engine. The last trading
 * status for each clone is recorded and attached to every batch sent.
 */
using System;
using System.Collections.Generic;

using welvoro.model;
using welvoro.model.api.com.config;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.securities.enums;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.marketdata.marketevent;
using welvoro.model.com.agent;
using welvoro.model.com.agent.replay;
using welvoro.model.com.io;
using welvoro.model.com.market;
using welvoro.model.com.market.matching;
using welvoro.model.com.utility;
using welvoro.collections.time;
using welvoro.core.com.financial.orders;
using welvoro.core.com.financial.orders.managers;
using welvoro.core.com.financial.securities;
using welvoro.core.com.market.managers;
using welvoro.model.com.financial.securities.enums;
using welvoro.model.com.financial.orders;
using welvoro.model.com.financial.orders.managers;
using welvoro.model.com.financial.marketdata;
using welvoro.model.com.financial.marketdata.marketevent;
using welvoro.model.com.financial.marketdata.marketevent.eums;
using welvoro.model.com.agent.replay.logic;
using welvoro.model.com.financial.securities;

namespace welvoro.core.com.market.matching
{
    public class TickReplayMarket : Market, ITickReplayMarket, IOrderResponseProcessor
  {

    /// <summary>
    /// Fallback max book size for a new batch when no book has been received yet.
    /// </summary>
    public static readonly int BOOKMAXSIZE;

    private IReplayMarketConfig _config;

    private bool _loggedIn;
    private bool _isStarted;

    private string _paramString;

    /// <summary>
    /// The one batch being filled. It is null between SendBatch and the next OpenBatch, and the
    /// order methods add to it without a null check, so a batch must be open before they run.
    /// </summary>
    private IOrderBatch _currentBatch;

    private IOrderBook _lastBook;

    /// <summary>
    /// Set by the book form of ProcessMDEvent when an instrument's trading status is new or has
    /// changed. It lets SendBatch push even an empty batch.
    /// </summary>
    private bool _forceSendBatch;

    private List<IInstrument> _mesInstruments;

    /// <summary>
    /// Maps each replay instrument to its matching-engine clone. _reverseInstrumentMap holds the
    /// opposite direction.
    /// </summary>
    private IDictionary<IInstrument, IInstrument> _instrumentMap;

    private IDictionary<IInstrument, IInstrument> _reverseInstrumentMap;

    /// <summary>
    /// Keyed by clone instrument, not by replay instrument.
    /// </summary>
    private Dictionary<IInstrument, SecurityTradingStatusEnum> _lastStatus;

    private IMatchingEngineMarket _matchingEngineMarket;

    private IReplayAgent _replayAgent;

    private IClock _clock;


    IHighFrequencyEventProcessor IMarket.HighFrequencyEventProcessor { get; set; }

    public void ProcessConfigChange(IMarketEngineConfig config)
    {
      base.ProcessConfigChange(config);
    }

    public override IClock GetClock()
    {
      return _clock;
    }

    public override bool LoggedIn()
    {
      return _loggedIn;
    }

    public override bool IsStarted()
    {
      return _isStarted;
    }

    /// <summary>
    /// Order matters here. The engine market must be found and linked before the loop uses it. The
    /// events instrument is appended before the loop so it is cloned like the others. Logon happens
    /// only after every clone is registered.
    /// </summary>
    public bool Init(IReplayMarketConfig config)
    {

      _loggedIn = true;
      _isStarted = true;

      _config = config;

      // A market of any other type under this name makes the cast throw.
      _matchingEngineMarket = (IMatchingEngineMarket)MarketConfigManager.Instance.GetActiveMarket(config.MatchingMarketName);
      _matchingEngineMarket.TickReplayMarket = this;

      _instrumentMap = new Dictionary<IInstrument, IInstrument>();
      _reverseInstrumentMap = new Dictionary<IInstrument, IInstrument>();
      _mesInstruments = new List<IInstrument>();
      _lastStatus = new Dictionary<IInstrument, SecurityTradingStatusEnum>();

      _clock = ((IMarket)_matchingEngineMarket).GetClock();

      Name = _config.Name;

      _config.Instruments.Add(CreateEventInstrument(_config.MatchingMarketID));

      foreach (IInstrument inst in _config.Instruments)
      {

        inst.Market = this;

        inst.InstrumentType = InstrumentTypeEnum.MarketData;

        // create clone instruments for matching engine, maintain map of non -clones
        // for order entry

        // process replay instrument
        Process(inst);

        // Any instrument whose exchange starts with EVENTS, including the one generated above,
        // becomes the engine's event instrument. If there are several, the last one in the list
        // wins.
        if (inst.SecurityExchange.StartsWith("EVENTS"))
        {

          _matchingEngineMarket.EventInstrument = inst;
        }

        // The replay original stays MarketData and the clone is switched to OrderEntry before the
        // engine sees it.
        IInstrument cloneInstrument = inst.Clone();
        cloneInstrument.InstrumentType = InstrumentTypeEnum.OrderEntry;

        _matchingEngineMarket.ProcessMDEvent(cloneInstrument);


        // Dictionary.Add throws on a key that is already present, so an instrument equal to one
        // already mapped makes Init fail.
        _instrumentMap.Add(inst, cloneInstrument);
        _reverseInstrumentMap.Add(cloneInstrument, inst);

        _mesInstruments.Add(cloneInstrument);
      }

      ProcessConfig(_config);

      ProcessLogon();

      _matchingEngineMarket.Logon();

      return true;
    }

    /// <summary>
    /// Both Init overloads accept only an IReplayMarketConfig and throw for any other type.
    /// </summary>
    public bool Init(IMarketEngineConfig config)
    {
      if (config is IReplayMarketConfig wConfig)
      {
        return Init(wConfig);
      }
      else
      {
        throw new Exception("Replay Market Initialization Failure to Type Check");
      }
    }

    public override bool Init(IMarketConfig config)
    {
      if (config is IReplayMarketConfig wConfig)
      {
        return Init(wConfig);
      }
      else
      {
        throw new Exception("Replay Market Initialization Failure to Type Check");
      }
    }

    public override void Shutdown()
    {
      _loggedIn = false;
      _isStarted = false;

      ProcessLogout();
    }

    public override void RequestMarketData(IMarketDataRequest mdr)
    {
    }

    /// <summary>
    /// Swaps the agent's instrument for its clone and adds the order to the open batch. Nothing
    /// reaches the engine until SendBatch runs. An instrument missing from the map throws
    /// KeyNotFoundException.
    /// </summary>
    public override void NewOrderImpl(INewOrderSingle nos)
    {

      nos.Instrument = _instrumentMap[nos.Instrument];
      nos.Sender = this;
      _currentBatch.AddNewOrder(nos);
    }

    public override void ReplaceOrderImpl(IOrderReplace or)
    {
      or.Instrument = _instrumentMap[or.Instrument];
      or.Sender = this;
      _currentBatch.AddOrderReplace(or);
    }

    public override void CancelOrderImpl(IOrderCancel oc)
    {
      oc.Instrument = _instrumentMap[oc.Instrument];
      oc.Sender = this;
      _currentBatch.AddOrderCancel(oc);
    }

    protected void SendBatch()
    {

      // only send the batch if it is not empty or a send is forced
      if (!_currentBatch.IsEmpty() || _forceSendBatch)
      {
        // A status never recorded for this instrument is sent as Unknown.
        if (!_lastStatus.TryGetValue(_currentBatch.Instrument, out SecurityTradingStatusEnum lastStateBatch))
        {
          lastStateBatch = SecurityTradingStatusEnum.Unknown;
        }

        _currentBatch.SecurityTradingStatus = lastStateBatch;
        _matchingEngineMarket.EnqueueInboundEvent(_currentBatch);
        // Clearing the field makes the next OpenBatch build a fresh batch instead of reusing the
        // one just sent.
        _currentBatch = null;
      }
    }

    /// <summary>
    /// An already open batch is kept and only retargeted at the new instrument, so items for
    /// different instruments can share one batch.
    /// </summary>
    protected void OpenBatch(IInstrument instrument)
    {
      if (_currentBatch == null)
      {
        // create new batch
        _currentBatch = new OrderBatch(instrument, _replayAgent.Name);
        _currentBatch.Sender = this;
        // _lastBook is a single field, so this uses the last book seen for any instrument.
        _currentBatch.OrderBookMaxSize = _lastBook != null ? _lastBook.MaxSize : BOOKMAXSIZE;
      }
      else
      {
        _currentBatch.Instrument = instrument;
      }
    }

    protected IOrderWrapper getNextOrderForQtyReduction(IOrderWrapper lastOrder, IInstrument inst)
    {
      if (_replayAgent.InstLogicMap.TryGetValue(inst, out IReplayLogic logic))
      {
        return logic.getNextOrderForQtyReduction(lastOrder);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Reports arrive carrying the clone instrument and are mapped back, so agents see the
    /// instrument they traded. Other response types are ignored.
    /// </summary>
    public void ProcessOrderResponse(IOrderResponse orderResponse)
    {

      if (orderResponse is IExecutionReport report)
      {

        IInstrument sandboxInstrument = report.Instrument;
        IInstrument replayInstrument = _reverseInstrumentMap[sandboxInstrument];
        report.Instrument = replayInstrument;
        Process(report);
        ProcessAllAgentEvents();
      }
      else if (orderResponse is ICancelReject cancel)
      {

        cancel.Instrument = _reverseInstrumentMap[cancel.Instrument];
        Process(cancel);
        ProcessAllAgentEvents();
      }
    }

    /// <summary>
    /// The first book for an instrument forces the next send. A later book with the same status
    /// clears the force, and a change such as ReadyToTrade to MarketClosed sets it again. The
    /// status is stored before Process runs, so a batch for this instrument sent during processing
    /// carries the new status.
    /// </summary>
    public void ProcessMDEvent(long timeStamp, IInstrument instrument, IOrderBook book)
    {
      if (!_lastStatus.TryGetValue(_instrumentMap[instrument], out SecurityTradingStatusEnum last))
      {
        _forceSendBatch = true;
      }
      else if (!last.Equals(book.SecurityTradingStatus))
      {
        _forceSendBatch = true;
      }
      else
      {
        _forceSendBatch = false;
      }

      _lastStatus[_instrumentMap[instrument]] = book.SecurityTradingStatus;

      _lastBook = book;
      Process(book, instrument, timeStamp, false);
      ProcessAllAgentEvents();
    }

    public void ProcessMDEvent(long timeStamp, IInstrument instrument, ITimeAndSales timeAndSales)
    {
      Process(timeAndSales, instrument, timeStamp, false);
      ProcessAllAgentEvents();
    }

    public void ProcessMDEvent(long timeStamp, IInstrument instrument, AMMarketEvent mEvent)
    {
      Process(mEvent, instrument, timeStamp);
      ProcessAllAgentEvents();
    }

    /// <summary>
    /// The book request is routed through the clone instrument.
    /// </summary>
    public void PublishOrderBook(IInstrument instrument)
    {
      _matchingEngineMarket.PublishOrderBook(_instrumentMap[instrument]);
    }

    public IMatchingEngineMarket MatchingEngineMarket
    {
      get { return _matchingEngineMarket; }
    }

    /// <summary>
    /// Adds the event and sends the batch at once. AddMarketEvent alone leaves the event in the
    /// open batch.
    /// </summary>
    public void SendMarketEvent(IInstrument instrument, AMMarketEvent mEvent)
    {
      AddMarketEvent(instrument, mEvent);
      SendBatch();
    }

    public void AddMarketEvent(IInstrument instrument, AMMarketEvent mEvent)
    {
      OpenBatch(_instrumentMap[instrument]);
      _currentBatch.AddMarketEvent(mEvent);

      // Open and Close set the batch status and record it for the clone. Any other market state
      // type throws ArgumentOutOfRangeException, after the event has already been added to the
      // batch.
      if (mEvent is IMarketStateEvent msChange)
      {

        switch (msChange.MarketStateType)
        {
          case MarketStateTypeEnum.Open:
            _currentBatch.SecurityTradingStatus = SecurityTradingStatusEnum.ReadyToTrade;
            break;
          case MarketStateTypeEnum.Close:
            _currentBatch.SecurityTradingStatus = SecurityTradingStatusEnum.MarketClosed;
            break;
          case MarketStateTypeEnum.PreOpen:
          case MarketStateTypeEnum.AfterClose:
          default:
            throw new ArgumentOutOfRangeException();
        }

        _lastStatus[_instrumentMap[instrument]] = _currentBatch.SecurityTradingStatus;
      }
    }

    /// <summary>
    /// Opens a batch for the clone before the base check and sends it afterwards, so order calls
    /// made during the check land in that one batch.
    /// </summary>
    protected override void CheckPassiveOrders(string source, IInstrumentInfo info)
    {

      OpenBatch(_instrumentMap[info.Instrument]);
      base.CheckPassiveOrders(source, info);
      SendBatch();
    }

    protected void ErmPassiveOrdersCheck(IInstrumentInfo info)
    {

    }

    public IHighFrequencyEventProcessor HighFrequencyEventProcessor
    {
      get { return null; }
    }

    public int getRNGSeed()
    {
      return _config.RNGSeed;
    }

    public IDictionary<IInstrument, IInstrument> InstrumentMap
    {
      get
      {
        return _instrumentMap;
      }
    }

    public string GetNextOrderId()
    {
      return _matchingEngineMarket.GetNextOrderId();
    }

    protected IOrderBook CloneBook(IOrderBook book)
    {
      return book;
    }

    /// <summary>
    /// Expects the clone instrument as key, as _lastStatus is filled. When there is no entry, it
    /// returns Unknown.
    /// </summary>
    public SecurityTradingStatusEnum LastTradingStatus(IInstrument instrument)
    {
      if (_lastStatus.TryGetValue(instrument, out SecurityTradingStatusEnum ret))
      {
        return ret;
      }
      else
      {
        return SecurityTradingStatusEnum.Unknown;
      }
    }

    /// <summary>
    /// Looks up passive orders for the replay agent only, and returns null when it has none for
    /// inst.
    /// </summary>
    public AMPassiveOrders GetPassiveOrdersForTRS(IInstrument inst)
    {
      if (GetPassiveOrdersForAgent(_replayAgent).TryGetValue(inst, out AMPassiveOrders orders))
      {
        return orders;
      }
      return null;
    }

    public IReplayAgent ReplayAgent
    {
      get { return _replayAgent; }
      set { _replayAgent = value; }
    }

    public string ParamString
    {
      get { return _paramString; }
    }

    public List<IInstrument> MESInstruments
    {
      get
      {
        return _mesInstruments;
      }
    }

    /// <summary>
    /// Builds the synthetic events instrument, whose exchange is EVENTS@ followed by the matching
    /// market id; an id of 7 gives EVENTS@7.
    /// </summary>
    IInstrument CreateEventInstrument(long simId)
    {

      IInstrument ins = new Instrument();
      ins.Symbol = "EVENTS";
      ins.SecurityDesc = null;
      ins.SecurityExchange = "EVENTS@" + simId;
      return ins;
    }
  }
}
