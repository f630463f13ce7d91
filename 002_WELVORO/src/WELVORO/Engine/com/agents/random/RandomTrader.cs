/*
 * Simulates a random trader across several instruments. At start it sets up cash, a seeded random
 * source, Weibull timing parameters and a volatility collector, and on each instrument's first
 * two-sided book it buys a starting position sized as a fraction of cash. After market open a
 * repeating timer with Weibull-distributed gaps cancels the previous instrument's working orders,
 * picks a random instrument and sends one order of random side and size. The size shrinks against
 * buying or shorting power and leans toward reducing an existing position. An end-of-day signal or
 * market close cancels open orders and stops the relevant timers.
 */
namespace welvoro.engine.com.agents.random;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using welvoro.collections.buffers;
using welvoro.collections.utils;
using welvoro.collections.time;
using welvoro.core.com.agent.tools;

public class RandomTrader : AMAgent
{
    bool _initialOpen = true;
    string _name;
    /// <summary>
    /// Returns 0 or 1 with equal odds and is passed to every placed order.
    /// </summary>
    public int NextPassiveParameter { get => _random.Next(0,2); } 
    /// <summary>
    /// Returns 0 to 3; only 0 selects a passive order, so about one order in four is passive and
    /// the rest aggressive.
    /// </summary>
    public int NextPricingSide { get => _random.Next(0,4); } 
    AMAgentManager _manager;
    AMAgentEventsHandler _eventsHandler;
    IInstrument? _currentInstrument;

    RandomTrader_ExternalConfig _externalConfig;
    List<IInstrument> _instrumentsList = new List<IInstrument>();
    string _updateTimerName;
    String _volatilityTimerName;
    VolatilityCollector _volatilityCollector;
    int _volatilityLookback;
    double _priceSTD;
    double _maxTradeFraction;
    bool _logOnHeartBeat;
    double _weibullShape;
    long _meanTimeBetweenUpdates;
    double _weibullScale;
    bool _isClosed = false;
    bool _initialized;
    List<string> _instrumentSymbols;
    Random _random;
    EodSignaler _eodSignaler;
    MarketStateUtil _marketState = new MarketStateUtil();

    double _annualizedScaler;
    double _reversionFraction;

    /// <summary>
    /// Holds the cash fraction for each subscribed instrument until its first two-sided book
    /// arrives; entries are removed as they are filled.
    /// </summary>
    Dictionary<IInstrument, double> _waitingAllocations = new Dictionary<IInstrument, double>();

    public RandomTrader(string name)
    {
        _name = name;
        _updateTimerName = name + "-TheoPriceUpdate";
        _volatilityTimerName = name + "_volUpdate";
    }

    public string Name { get => _name; set => _name = value; }

    public AMAgentManager Manager { get => _manager; set => _manager = value; }
    public AMAgentEventsHandler EventsHandler { get => _eventsHandler; set => _eventsHandler = value; }
    public bool Initialized { get => _initialized; set => _initialized = value; }

    public bool IsClosed => _isClosed;

    /// <summary>
    /// The three start handlers are subscribed in this order and a multicast event calls them in
    /// subscription order, so the random source and config exist before the parameters are read.
    /// </summary>
    public bool init()
    {

        try
        {
            _eventsHandler.OnStart += HandleStart_RandomObject;
            _eventsHandler.OnStart += HandleStart_Allocations;
            _eventsHandler.OnStart += HandleStart_SetRandomTraderParameters;
            EventsHandler.OnFutureEventList += HandleFutureEvents;
            _eventsHandler.OnInstrumentSubscription += HandleInstrumentSubscription;
            _eventsHandler.OnTimerEvent += HandleTimerEvent;
            _eventsHandler.OnMarketOpen += HandleMarketOpen;
            _eventsHandler.OnMarketClose += HandleMarketClose;

        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
        return true;
    }

    public void HandleFutureEvents(object? sender, FutureEventListArgs e)
    {
        // Gives the market-state helper the future event list, which the end-of-day signaler is
        // built with later.
        _marketState.Initialize(e);
    }

    public void HandleStart_RandomObject(object? sender, ConfigEventArgs e)
    {
        // Seeding from the matching market id gives the same random stream for the same
        // simulation.
        _random = AMRandom.Instance.GetRandomForSim((int)e.Config.MatchingMarketID);
    }

    public void HandleStart_Allocations(object? sender, ConfigEventArgs e)
    {
        if (e.Config is RandomTrader_ExternalConfig config)
        {
            _externalConfig = config;

            double initialCash = config.InitialAgentCash;

            // Opens the cash account in USD; only when the first-price option is set is the
            // order-book handler attached that creates starting positions.
            _manager.Inventory.InitializeAccount(initialCash, "USD", 1, 1);
            if (config.InitializePositionOnFirstPrice) _eventsHandler.OnOrderBook += CheckForInitialAllocation;
        }

        else
        {
            throw new Exception("Received bad config for TakerWithInventory");
        }
    }

    public void HandleInstrumentSubscription(object? sender, InstrumentEventArgs e)
    {
        double dollarAmount;
        // Needs the config stored by HandleStart_Allocations; instruments without an allocation
        // entry get no starting position.
        if (_externalConfig.InitialPctAllocationToStock.TryGetValue(e.Instrument.Symbol, out dollarAmount))
        {
            _waitingAllocations.Add(e.Instrument, dollarAmount);

        }
    }

    public void CheckForInitialAllocation(object? sender, OrderBookEventArgs e)
    {
        double dollarAmt;
        // Only the first book with both sides counts, so the position is priced at a real mid.
        if (e.OrderBook.HasBothSides() && _waitingAllocations.TryGetValue(e.Instrument, out dollarAmt))
        {
            double initialPrice = e.OrderBook.Midprice;
            // The allocation is a fraction of current cash: with 1,000,000 cash, 0.5 and a mid of
            // 100, the position starts at 5000 units.
            long initialSize = (long)Math.Round((_manager.Inventory.CashValue * dollarAmt) / initialPrice);
            _manager.GetPosition(e.Instrument).ResetPositionTo(initialSize, initialPrice);
            _waitingAllocations.Remove(e.Instrument);
            // Volatility is tracked only for instruments that received a starting position, and
            // GetVolatility reports 0 for any other instrument.
            _volatilityCollector.AddStream(e.Instrument, _volatilityLookback);
            if (_eodSignaler == null)
            {
                // Created once, for the first instrument that receives a starting position, and
                // started immediately since the market is already open when books arrive.
                _eodSignaler = new EodSignaler(e.Instrument, EventsHandler, Manager, _marketState, _random);
                _eodSignaler.HandleMarketOpen(sender, e);
            }
        }

        // Once every pending allocation is filled, or if none were pending, the handler detaches
        // so later books cost nothing.
        if (_waitingAllocations.Count == 0)
        {
            _eventsHandler.OnOrderBook -= CheckForInitialAllocation;
        }
    }

    public void HandleStart_SetRandomTraderParameters(object? sender, ConfigEventArgs config)
    {
        if (config.Config is RandomTrader_ExternalConfig rtConfig)
        {
            var randConfig = rtConfig;

            _weibullScale = randConfig.weibullScale;
            _weibullShape = randConfig.weibullShape;
            _priceSTD = randConfig.PriceSTDev;
            _maxTradeFraction = randConfig.MaxTradeFraction;
            _instrumentSymbols = randConfig.InitialPctAllocationToStock.Keys.ToList();
            _volatilityLookback = randConfig.Lookback;
            _reversionFraction = randConfig.ReversionFraction;
            // Mean of a Weibull distribution, scale times Gamma(1 + 1/shape), truncated to whole
            // seconds; scale 10 and shape 1 give Gamma(2) = 1, so 10 seconds.
            _meanTimeBetweenUpdates = (long)(_weibullScale * SpecialFunctions.Gamma(1 + 1/_weibullShape));
            long meanTimeMilli = Time.SecToMillis(_meanTimeBetweenUpdates);
            // Square root of the number of update intervals in a trading year; the division is
            // floating point, so a mean below one second gives 0 milliseconds and an infinite scaler.
            _annualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / (double)meanTimeMilli);
             // Bars close every mean update interval, so each bar covers about one average gap
             // between trades.
             _volatilityCollector = new VolatilityCollector(_eventsHandler, _manager, _meanTimeBetweenUpdates,_name);
            _logOnHeartBeat = randConfig.LogOnHeartBeat;
            if (_logOnHeartBeat)
            {
                // With heartbeat logging, the base loggers run on each heartbeat instead of on
                // each trade timer.
                _eventsHandler.OnHeartbeat += HandleLogOnHeartbeat;
            }
            
        }
        else
        {
            throw new Exception("Incorrect Configuration Type");
        }

    }

    public void HandleMarketOpen(object? sender, InstrumentEventArgs e)
    {
        // Only instruments whose symbol is in the configured allocation keys are traded; an
        // instrument is added once however many times it opens.
        if (!_instrumentsList.Contains(e.Instrument) && _instrumentSymbols.Contains(e.Instrument.Symbol))
        {
            _instrumentsList.Add(e.Instrument);
        }
        if (_instrumentsList.Contains(e.Instrument))
        {
            _isClosed = false;
            if(_initialOpen)
            {
                _initialOpen = false;
            }
            // Arms the trade timer at every open of a tracked instrument, and this is the only
            // place an instrument is added, so the list is never empty when the timer fires.
            _manager.ScheduleTimerEvent(_updateTimerName, GetNextTimerOffset());
            _manager.ScheduleTimerEvent(_volatilityTimerName, Time.SecToMillis(GetNextTimerOffset()));
        }
    }
    public void HandleTimerEvent(object? sender, TimerEventArgs e)
    {
        //Random next update
        if (e.TimerId.Equals(_updateTimerName))
        {
            //Cancel the last trade
            if (_currentInstrument != null)
            {
                // Orders from the previous round are cancelled first, so at most one instrument
                // has this agent's working orders from the timer.
                CancelAllOpenOrders(_currentInstrument);
            }

            //Random trade time and set a timer
            IInstrument selectedInstrument = _instrumentsList[_random.Next(_instrumentsList.Count)];
            _currentInstrument = selectedInstrument;
            if(!_logOnHeartBeat){_manager.ProcessBaseLoggers(e.Timestamp);}
            SetNewOrders(selectedInstrument);

            long next = GetNextTimerOffset();
            // The timer re-arms itself with a fresh Weibull gap until the end-of-day signal
            // cancels it.
            _manager.ScheduleTimerEvent(_updateTimerName, next);
        }
        else if (e.TimerId.Equals(EodSignaler.EOD_FIRST))
        {
            // At the first end-of-day signal all working orders are cancelled and the trade timer
            // is stopped before the close.
            foreach (var item in _instrumentsList)
            {
                CancelAllOpenOrders(item);
            }
            _manager.CancelTimerEvent(_updateTimerName);
        }

    }

    public void HandleLogOnHeartbeat(object? sender, TimestampedEventArgs e)
    {
        // Skips logging once the market has closed, until the next open resets the flag.
        if(!_isClosed){_manager.ProcessBaseLoggers(e.Timestamp);}
        
    }

    public void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        // One close clears working orders for every tracked instrument, not only the one that
        // closed.
        _isClosed = true;
        foreach (var item in _instrumentsList)
        {
            CancelAllOpenOrders(item);
            
        }
        _manager.CancelTimerEvent(_volatilityTimerName);
    }

    /// <summary>
    /// Draws the side before checking the book, so the random stream advances even when no order is
    /// sent.
    /// </summary>
    void SetNewOrders(IInstrument inst)
    {
        double r = _random.NextDouble();
        AMOrderBook orderBook = _manager.GetOrderBookForInstrument(inst);
        // Without a two-sided book there is no mid to size against, and this round sends nothing.
        if (orderBook == null || !orderBook.HasBothSides())
        {
            return;
        }
        // A draw of 0.5 or more buys, otherwise sells, so both sides are equally likely.
        SideEnum nextSide = r >= .5 ? SideEnum.BUY : SideEnum.SELL; 
        double midprice = orderBook.Midprice;
        
        long size = CalcTargetSize(inst, _volatilityCollector.GetVolatility(inst), nextSide, midprice);
        if (NextPricingSide == 0)
        {
            Manager.PlaceMarketOrder(inst, size, MarketOrderMethod.PASSIVE, NextPassiveParameter);
        }
        else
        {
            Manager.PlaceMarketOrder(inst, size, MarketOrderMethod.AGGRESSIVE, NextPassiveParameter);
        }
    }

    /// <summary>
    /// Market-method orders are left alone; any other order for the instrument that fails to cancel
    /// raises an exception.
    /// </summary>
    void CancelAllOpenOrders(IInstrument inst)
    {
        foreach (KeyValuePair<string, AMMarketOrder> item in _manager.GetActiveMarketOrders())
        {
            if (item.Value.Inst.Equals(inst))
            {
                if ((item.Value.Method != MarketOrderMethod.MARKET))
                {
                    if (!_manager.CancelMarketOrder(item.Key))
                    {

                        throw new Exception("Unable To Cancel Market Order");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The volatility argument is accepted but not used in the sizing below.
    /// </summary>
    long CalcTargetSize(IInstrument instrument, double volatility, SideEnum side, double price)
    {
        long maxTradeSize = 0;
        if (side == SideEnum.SELL)
        {
            double maxPosition = _maxTradeFraction * (_manager.Inventory.ShortingPower) / (double)price;
            // The cap is a fraction of shorting power in units, but never below 5: fraction 0.1,
            // power 100,000 and price 50 give 200.
            maxTradeSize = Math.Max(5, (long)(Math.Round(maxPosition)));
            if (_manager.GetPosition(instrument).isLong())
            {
                // Holding long raises the sell cap by the reversion share of the position, e.g.
                // long 400 with 0.5 adds 200.
                maxTradeSize += (long)(_manager.GetPosition(instrument).PositionSize * _reversionFraction);
            }
        }
        else
        {
            double maxPosition = _maxTradeFraction * (_manager.Inventory.BuyingPower) / (double)price;
            maxTradeSize = Math.Max(5, (long)(Math.Round(maxPosition)));

            if (_manager.GetPosition(instrument).isShort())
            {
                // Short positions are negative, so subtracting them raises the buy cap: cap 200,
                // short 400 and reversion 0.5 give 400.
                maxTradeSize -= (long)(_manager.GetPosition(instrument).PositionSize * _reversionFraction);
            }
        }


        // Scaling by a draw in [0, 1) and truncating toward zero gives a signed size from 0 up to
        // just below the cap; cap 400 and draw 0.25 give 100 to buy.
        long targetSize = (long)((side == SideEnum.BUY ? 1 : -1) * maxTradeSize * _random.NextDouble());

        long newPosition = Math.Abs(_manager.GetPosition(instrument).PositionSize + targetSize);
        long oldPosition = Math.Abs(_manager.GetPosition(instrument).PositionSize);


        if (side == SideEnum.BUY)
        {
            // If the order's value exceeds available power the order is dropped by returning size
            // 0.
            if (Math.Abs(targetSize * (double)price) > _manager.Inventory.BuyingPower)
            {
                return 0;
            }
        }
        else if (Math.Abs(targetSize * (double)price) > _manager.Inventory.ShortingPower)
        {
            return 0;
        }

        return targetSize;
    }

    /// <summary>
    /// Weibull samples are in seconds and are converted to milliseconds; samples that convert to
    /// zero or less are redrawn, so the result is always positive.
    /// </summary>
    long GetNextTimerOffset()
    {
        long next = Time.SecToMillis(MathNet.Numerics.Distributions.Weibull.Sample(_random, _weibullShape, _weibullScale));
        while (next <= 0)
        {
            next = Time.SecToMillis(MathNet.Numerics.Distributions.Weibull.Sample(_random, _weibullShape, _weibullScale));
        }
        return next;
    }
}

/// <summary>
/// Collects trades into OHLCV bars for each registered instrument and closes all bars together on a
/// repeating timer, so volatility reflects ranges over the last bars.
/// </summary>
public class VolatilityCollector
{

    AMAgentEventsHandler _handler;
    AMAgentManager _manager;
    Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    string _volatilityTimerName;
    bool _timerSet;
    long _timeBetweenUpdates;

    public VolatilityCollector(AMAgentEventsHandler handler, AMAgentManager manager, long timeBetweenUpdates, string agentName)
    {
        // The interval arrives in seconds and is stored in milliseconds for scheduling.
        _timeBetweenUpdates = Time.SecToMillis(timeBetweenUpdates);
        _handler = handler;
        _manager = manager;

        _handler.OnTimeAndSales += HandleTimeAndSales;
        _handler.OnTimerEvent += HandleTimerEvent;

        // Its own timer name, separate from the trader's timers, so the trader's timer handler
        // never reacts to it.
        _volatilityTimerName = agentName + "_volTimer";
    }

    void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e)
    {
        if (_ohlcvs.ContainsKey(e.Instrument))
        {
            // Trades for unregistered instruments are ignored; buys are recorded with sign 1 and
            // everything else with -1.
            _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
        }
    }

    public void AddStream(IInstrument instrument, int lookback)
    {
        var bars = new OHLCVStream(lookback);
        // Registering the same instrument twice throws, because Dictionary.Add rejects duplicate
        // keys.
        _ohlcvs.Add(instrument, bars);
        // The timer is armed only on the first registration; later streams join the same bar
        // schedule.
        if (!_timerSet)
        {
            _manager.ScheduleTimerEvent(_volatilityTimerName, _timeBetweenUpdates);
            _timerSet = true;
        }
    }

    void HandleTimerEvent(object? sender, TimerEventArgs e)
    {
        if (e.TimerId.Equals(_volatilityTimerName))
        {
            foreach (var item in _ohlcvs)
            {
                item.Value.CloseBar();
            }
            // Re-arms itself after closing every bar, so bars keep closing for the rest of the
            // run.
            _manager.ScheduleTimerEvent(_volatilityTimerName, _timeBetweenUpdates);
        }
    }

    public double GetVolatility(IInstrument instrument)
    {
        // Volatility is the mean bar range over the lookback window; an instrument not added with
        // AddStream reports 0.
        return _ohlcvs.TryGetValue(instrument, out var bars) ? bars.Ranges.getMean() : 0;
    }
}
