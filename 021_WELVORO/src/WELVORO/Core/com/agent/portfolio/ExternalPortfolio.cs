/*
 * Drives one agent's daily trading toward position targets read from an external market client.
 * The first instrument to open becomes the only traded one. At each open of that instrument, the
 * code blocks until the external source has data for the current day, then takes the target for
 * this broker side and records the starting position. The first order book after the open starts a
 * randomly chosen execution algorithm toward that target. At close, all market orders are
 * cancelled, a missing closing price is filled from the last trade price, the day's position
 * change is checked against the target, and the day counter advances.
 */
#nullable enable
using System;
using System.Collections.Generic;
using welvoro.collections.time;
using welvoro.core.com.agent.execution;
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.core.com.agent.tools;

namespace welvoro.core.com.agent.portfolio;

public class ExternalPortfolio
{

    #region Data Members
        
    
    
    protected AMAgentManager _manager;
    protected AMAgentEventsHandler _events;
    protected (int Min, int Max) _forecastRange;
    protected ExecutionAlgoEnum[] _algoDistribution;
    /// <summary>
    /// One executor per instrument, created on demand by GetHandlers and reused on later days.
    /// </summary>
    protected Dictionary<IInstrument, InstrumentTargetExecutor> _handlers;
    /// <summary>
    /// A key here means an order-book subscription is already pending for that instrument; clearing
    /// the key at close lets the next open subscribe again.
    /// </summary>
    protected Dictionary<IInstrument, bool> _waitingForBooks;
    protected Dictionary<IInstrument, AMOrderBook?> _books;
    
    
    private Random? _random;
    private IExternalMarketRPCClient? _externalMarket;
    private double _defaultVol;
    private int _dayNo;

    /// <summary>
    /// Column key used to read this agent's daily target from the external data rows.
    /// </summary>
    private string _brokerSide;
    
    protected Random Rand => _random ??= new Random();
    
    public double InitialAccountValue { get; private set; }
    
    protected bool StartOfDayPeriod;

    /// <summary>
    /// Position at the start of each day, so the day's change can be measured against the target at
    /// close.
    /// </summary>
    private Dictionary<IInstrument, long> _startPosForDay = new Dictionary<IInstrument, long>();
    private Dictionary<IInstrument, long> targetForDay = new Dictionary<IInstrument, long>();
    
    /// <summary>
    /// Latest time-and-sales price, used as the closing price when the external data has none for
    /// the day.
    /// </summary>
    private double _lastPrice;
    protected IInstrument? _firstInst;
    
    private MarketStateUtil _marketStateUtil;
    
    #endregion

    public ExternalPortfolio(AMAgentManager manager, AMAgentEventsHandler events, ExecutionAlgoEnum[] algoDistribution, string brokerSide,MarketStateUtil marketStateUtil)
    {
        _manager = manager;
        _events = events;
        _algoDistribution = algoDistribution;
        _handlers = new Dictionary<IInstrument, InstrumentTargetExecutor>();
        _waitingForBooks = new Dictionary<IInstrument, bool>();
        _books = new Dictionary<IInstrument, AMOrderBook?>();

        
        _events.OnMarketOpen += HandleMarketOpen;
        _events.OnMarketClose += HandleMarketClose;
        _events.OnTimeAndSales += HandleTimeAndSales;
        _events.OnTradeOccurred += HandleTrade;
        
        // Captures the account value once, at construction.
        InitialAccountValue = manager.Inventory.AccountValue;

        _brokerSide = brokerSide;
        _marketStateUtil = marketStateUtil;
    }

    private void HandleTimeAndSales(object sender, TimeAndSalesEventArgs e)
    {
        _lastPrice = e.TimeAndSales.Price;
    }

    private void HandleTrade(object sender, TradeEventArgs e)
    {
        _manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
    }
    
    /// <summary>
    /// SetExternalMarketRPCData must be called before the first open of the first instrument,
    /// because the client is dereferenced here.
    /// </summary>
    protected virtual void HandleMarketOpen(object sender, InstrumentEventArgs e)
    {
        
        StartOfDayPeriod = true;
  
        if (!_waitingForBooks.ContainsKey(e.Instrument))
        {
            _events.OnOrderBook += HandleOrderBook;
            _waitingForBooks[e.Instrument] = true;

            if (_firstInst == null)
            {
                _firstInst = e.Instrument;
                // The target starts at 0, so it is defined even if the simulation ends before any
                // external data arrives.
                targetForDay.Add(_firstInst,0);
                _startPosForDay[_firstInst] = _manager.GetPosition(_firstInst).PositionSize;
            }
        }

        if (e.Instrument.Equals(_firstInst))
        {
            // Polls every two seconds, blocking the event thread until day _dayNo is available or
            // the simulation ends.
            while (!_externalMarket.EndSim && !_externalMarket.HasDataForDay(_dayNo))
            {
                System.Threading.Thread.Sleep(2000);
            }

            if (_externalMarket.EndSim)
            {
                // At the end of the simulation the target is 0, which also makes the close check
                // pass.
                targetForDay[_firstInst] = 0;
                return;
            }

           
            targetForDay[_firstInst] = _externalMarket.Data[_dayNo][_brokerSide];
            // The start position is taken again here, so each day's delta counts from this open
            // rather than from the first day.
            _startPosForDay[_firstInst] = _manager.GetPosition(_firstInst).PositionSize;
        }

    }
    
    private void HandleOrderBook(object sender, OrderBookEventArgs e)
    {

        if (e.Instrument.Equals(_firstInst))
        {
            InstrumentTargetExecutor executor = GetHandlers(e.Instrument);
            // Picks an algorithm uniformly at random from the distribution array; repeating an
            // entry raises its chance of being picked.
            ExecutionAlgoEnum algoEnum = _algoDistribution[Rand.Next(_algoDistribution.Length)];

            executor.InitiateExecution(
                algoEnum,
                targetForDay[_firstInst],
                Double.NaN);

            // Unsubscribing after the first book means execution starts once per day, and
            // HandleMarketOpen subscribes again the next day.
            _events.OnOrderBook -= HandleOrderBook;
        }
    }

    protected virtual void HandleMarketClose(object sender, InstrumentEventArgs e)
    {
      
     
        _books[e.Instrument] = null;
        StartOfDayPeriod = false;
        
        // Any order that cannot be cancelled stops the close handling with an exception.
        foreach (var order in _manager.GetActiveMarketOrders())
        {
            if (!_manager.CancelMarketOrder(order.Key))
            { 
                throw new Exception("Unable To Cancel Market Order");
            }
        }

        if (e.Instrument.Equals(_firstInst))
        {
            if (_waitingForBooks.ContainsKey(e.Instrument))
            {
                _waitingForBooks.Remove(e.Instrument);
            }

            // A stored closing price of 0 counts as missing and is replaced with the last trade
            // price seen.
            if (_externalMarket.EndSim == false && _externalMarket.Data[_dayNo]["ClosingPrice"] == 0)
            {
                _externalMarket.Data[_dayNo]["ClosingPrice"] = _lastPrice;
            }

            CheckForReachingTarget(e.Instrument);
            // The day counter advances only when the first instrument closes, so it indexes the
            // external data once per trading day.
            _dayNo++;
         
            _manager.ProcessLogForInstrument(e.Timestamp, e.Instrument);
        }
      
    }

    /// <summary>
    /// A target of 0 is never checked. Otherwise the change must match exactly: start 100, target
    /// 250, now 350 passes; now 340 throws.
    /// </summary>
    private void CheckForReachingTarget(IInstrument inst)
    {
        var target = targetForDay[inst];
        var posDelta = _manager.GetPosition(inst).PositionSize - _startPosForDay[inst];
        
        if (target != 0 && target - posDelta != 0)
        {
            throw new Exception(
                $"{_manager.Name} did not reach daily target. Target : {target} . Got: {posDelta}");
        }
    }

    protected InstrumentTargetExecutor GetHandlers(IInstrument inst)
    {
        if (!_handlers.TryGetValue(inst, out var handler))
        {
            handler =
                new InstrumentTargetExecutor(inst, _manager, _events, Rand,_marketStateUtil);

            _handlers[inst] = handler;
        }

        return handler;
    }

    public void SetRandom(Random random)
    {
        _random = random;
    }

    public void SetExternalMarketRPCData(IExternalMarketRPCClient externalMarket)
    {
        _externalMarket = externalMarket;
    }
}
