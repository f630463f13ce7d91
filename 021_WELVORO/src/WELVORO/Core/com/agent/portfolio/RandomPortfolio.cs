/*
 * Base for agents that trade instruments with randomly drawn horizons, execution periods and
 * position sizes. It subscribes to market open and close; subclasses supply order-book handling
 * and valuation. Open subscribes to the order book once for each new instrument and records the
 * first instrument seen. Close clears the book entry and cancels all active market orders.
 * GetHandlers builds, on first request, one forecaster, position executor and instrument executor
 * per instrument, all sharing this portfolio's Random.
 */
using System;
using System.Collections.Generic;
using welvoro.collections.time;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.valuation;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.agent.execution;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.orders;

namespace welvoro.core.com.agent.portfolio;

public abstract class RandomPortfolio
{
    
    #region Data Members
        
    
    
    protected AMAgentManager _manager;
    protected AMAgentEventsHandler _events;
    
    protected (int Min, int Max) _forecastRange;
    protected (int Min, int Max) _executionRange;
    protected (double Min, double Max) _sizeRange;
    protected double _entryThreshold;
    protected ExecutionAlgoEnum[] _algoDistribution;

    /// <summary>
    /// The executor wraps the instrument executor, and the valuator reads that executor's
    /// DailyBars, so the three share state for one instrument.
    /// </summary>
    protected Dictionary<IInstrument, (
        RandomValuator forecaster,
        PositionExecutor executor,
        InstrumentExecutor handler)> handlers;
    
    protected Dictionary<IInstrument, bool> _waitingForBooks;
    protected Dictionary<IInstrument, AMOrderBook?> _books;

    private Random? _random;

    protected double _defaultVol;
    
    #endregion
    

    #region Properties
    
    protected Random Rand => _random ??= new Random();
    /// <summary>
    /// Every read draws a new value; Random.Next excludes Max, so a range of (5, 10) yields 5 to 9.
    /// </summary>
    protected int ExecutionPeriod => Rand.Next(_executionRange.Min, _executionRange.Max);
    /// <summary>
    /// Every read draws uniformly in [Min, Max); for example, (0.01, 0.03) yields between 1% and
    /// 3%.
    /// </summary>
    protected double TargetPortfolioPct => _sizeRange.Min + Rand.NextDouble() * (_sizeRange.Max - _sizeRange.Min);
    protected int ForecastHorizon => Rand.Next(_forecastRange.Min, _forecastRange.Max);
    
    public double InitialAccountValue { get; private set; }
    /// <summary>
    /// A non-positive starting account gives 0; otherwise, for example, 1,000,000 × a draw of 0.02
    /// gives 20,000.
    /// </summary>
    public virtual double NextAllocationDollars => InitialAccountValue <= 0 ? 0 : InitialAccountValue * TargetPortfolioPct;
    protected double AnnualizedScaler { get; private set; }
    #endregion

    protected bool StartDay;

    protected IInstrument? _firstInst;
    
    public RandomPortfolio(AMAgentManager manager,
        AMAgentEventsHandler events,
        (int Min, int Max) forecastRange,
        (int Min, int Max) executionRange,
        (double Min, double Max) sizeRange,
        ExecutionAlgoEnum[] algoDistribution,
        double entryThreshold,
        double defaultVol)

    {

        _manager = manager;
        _events = events;

        _sizeRange = sizeRange;
        _forecastRange = forecastRange;
        _executionRange = executionRange;

        _entryThreshold = entryThreshold;
        _algoDistribution = algoDistribution;
        _defaultVol = defaultVol;

        handlers = new Dictionary<IInstrument, (
            RandomValuator forecaster,
            PositionExecutor executor,
            InstrumentExecutor handler)>();

        _waitingForBooks = new Dictionary<IInstrument, bool>();
        _books = new Dictionary<IInstrument, AMOrderBook?>();

        _events.OnMarketOpen += HandleMarketOpen;
        _events.OnMarketClose += HandleMarketClose;

        // Square root of trading days per year, derived from the two lengths in milliseconds; a
        // 252-day year gives about 15.87.
        AnnualizedScaler = Math.Sqrt((double)(Time.MillisPerTradingYear / Time.MillisPerTradingDay));
        InitialAccountValue = manager.Inventory.AccountValue;
    }
    
    protected virtual void HandleMarketOpen(object sender, InstrumentEventArgs e)
    {
        StartDay = true;

        // Each instrument subscribes to order books only on its first open, because its key is
        // never removed here.
        if (!_waitingForBooks.ContainsKey(e.Instrument))
        {
            _events.OnOrderBook += HandleOrderBook;
            _waitingForBooks[e.Instrument] = true;

            if (_firstInst == null)
            {
                _firstInst = e.Instrument;
            }
        }
    }
    
    protected abstract void CheckValuation(IInstrument inst, double price);
    protected abstract void HandleOrderBook(object sender, OrderBookEventArgs e);
    
    protected virtual void HandleMarketClose(object sender, InstrumentEventArgs e)
    {
        _books[e.Instrument] = null;
        StartDay = false;
        
        // Any order that cannot be cancelled stops the close handling with an exception.
        foreach (var order in _manager.GetActiveMarketOrders())
        {
            if (!_manager.CancelMarketOrder(order.Key))
            { 
                throw new Exception("Unable To Cancel Market Order");
            }
        }
    }
    
    protected (
        RandomValuator forecaster,
        PositionExecutor executor,
        InstrumentExecutor handler)
        GetHandlers(IInstrument inst)
    {
        // Handlers are built once per instrument and cached; the position executor gets the
        // position object current at that time.
        if (!handlers.TryGetValue(inst, out var ret))
        {
            InstrumentExecutor instrumentExecutor = 
                new InstrumentExecutor(inst, _manager, _events, Rand);
            
            PositionExecutor positionExecutor = new PositionExecutor(instrumentExecutor,
                _manager.GetPosition(inst), _algoDistribution);
            
            RandomValuator valuator = new RandomValuator(inst, _manager, instrumentExecutor.DailyBars,
                _forecastRange, _defaultVol);
            
            // Both components receive the same Random, so a seed passed to SetRandom before this
            // point makes their draws reproducible together.
            positionExecutor.SetRandom(Rand);
            valuator.SetRandom(Rand);
            
            ret = (valuator, positionExecutor, instrumentExecutor);
            handlers[inst] = ret;
        }

        return ret;
    }
    
    /// <summary>
    /// Handlers built before this call keep the Random they were given.
    /// </summary>
    public void SetRandom(Random random)
    {
        this._random = random;
    }
}
