/*
 * Quotes a ladder of passive bids and asks around a theoretical price that drifts at random over
 * time. init binds the handlers to the events handler. HandleStart takes a random generator, and
 * HandleMarketOpen stores the instrument, quotes at once and starts a self-rescheduling timer.
 * Each of the agent's own timer events moves the price and requotes, and each trade also triggers
 * a requote. The half spread widens with the absolute size of the agent's position. Manager and
 * EventsHandler must be set before init, and the start event must arrive before market open,
 * because the timer offset draws on _random.
 */
using welvoro.collections.time;
using welvoro.collections.utils;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.test;

public class Test1_MarketMaker : AMAgent
{
    private string _name;

    private AMAgentManager _manager;
    private AMAgentEventsHandler _eventsHandler;
    /// <summary>
    /// Starting theoretical price in price units. The constructor copies it into _currentTheoPrice,
    /// and it is converted to ticks only when quotes are set.
    /// </summary>
    private double _initTheoPrice = 100.00;
    private double _currentTheoPrice;
    /// <summary>
    /// Scale of each timer-driven price step. GetTheoPriceChange multiplies the difference of two
    /// NextDouble draws, each in [0,1), by this value, so a step lies strictly between -0.05 and
    /// 0.05 and is most often near zero.
    /// </summary>
    private double _priceVar = 0.05;
    /// <summary>
    /// Base timer interval in seconds. GetNextTimerOffset adds the difference of two Next(30)
    /// draws, each 0 to 29, so the next update comes 31 to 89 seconds later.
    /// </summary>
    private long _updateSecs = 60;
    private int _updateVar = 30;
    /// <summary>
    /// Size given to every order in both ladders.
    /// </summary>
    private long _workSize = 10;
    private string _updateTimerName;
    /// <summary>
    /// Widening per unit of absolute position. For example, with a half spread of 0.10 and a
    /// position of 5 or -5, the result is 0.10 + 0.10*5*0.02 = 0.11.
    /// </summary>
    private double _spreadSensitivity = 0.02;
    private double _halfSpread = 0.10;
    /// <summary>
    /// The ladder loops keep adding orders until a side holds more than this many, so 10 gives 11
    /// orders per side when each SetBid or SetAsk adds one.
    /// </summary>
    private long _paintLevels = 10;
    /// <summary>
    /// Distance in ticks between neighbouring orders in a ladder.
    /// </summary>
    private long _paintModulus = 2;
    private Random _random;
    private bool _isClosed = false;
    private bool _initialized = false;
    private IInstrument? _instrument;
    
    public Test1_MarketMaker(string name)
    {
        _name = name;
        // Name of this agent's own timer. HandleTimerEvent ignores every timer whose id differs,
        // so agents sharing the events handler do not react to each other's timers.
        _updateTimerName = name + "-TheoPriceUpdate";
        _currentTheoPrice = _initTheoPrice;
    }

    public string Name
    {
        get => _name;
        set => _name = value;
    }

    public AMAgentManager Manager
    {
        get => _manager;
        set => _manager = value;
    }

    public AMAgentEventsHandler EventsHandler
    {
        get => _eventsHandler;
        set => _eventsHandler = value;
    }

    public bool Initialized
    {
        get => _initialized;
        set => _initialized = value;
    }

    public bool IsClosed
    {
        get { return _isClosed; }
    }

    /// <summary>
    /// Subscribes the seven handlers and returns true. Any exception is printed and rethrown, so a
    /// null EventsHandler surfaces to the caller.
    /// </summary>
    public bool init()
    {
        try
        {
            /*
             * The binding of our callback to the agent's callable thread. For EVERY event the IAMAgent should bind
             * if they want the agent thread(the thread which calls the sendMessage method of the event manager) to call
             * the agent.
             */
            _eventsHandler.OnStart += HandleStart;
            _eventsHandler.OnTradeOccurred += HandleTradeOccurred;
            _eventsHandler.OnTimerEvent += HandleTimerEvent;
            _eventsHandler.OnHeartbeat += HandleHeartbeat;
            _eventsHandler.OnMarketOpen += HandleMarketOpen;
            _eventsHandler.OnMarketClose += HandleMarketClose;
            _eventsHandler.OnInstrumentSubscription += HandleInstrumentSubscription;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }

        return true;
    }

    public void HandleStart(Object? sender, ConfigEventArgs e)
    {
        // Asks AMRandom for the generator of the config's MatchingMarketID. _random stays null
        // until this runs, and both the price step and the timer offset use it.
        _random = AMRandom.Instance.GetRandomForSim((int)((IAMConfig)e.Config).MatchingMarketID);
    }

    public void HandleInstrumentSubscription(Object? sender, InstrumentEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine("Subscribed To " + e.Instrument.UniqueId);
    }

    public void HandleTradeOccurred(Object? sender, TradeEventArgs e)
    {
        // The availability check uses the instrument stored at market open, but the requote uses
        // the instrument carried by the trade event.
        if (_manager.IsMarketAvailableForTrading(_instrument))
        {
            SetBidsAndAsks(e.Instrument);
        }
    }
    
    public void HandleTimerEvent(Object? sender, TimerEventArgs e)
    {
        // When the market is not available, the timer is not rescheduled. The update chain then
        // stops until the next market open schedules it again.
        if (e.TimerId.Equals(_updateTimerName) && _manager.IsMarketAvailableForTrading(_instrument))
        {
            // Random walk: the new price builds on the previous one, not on _initTheoPrice.
            _currentTheoPrice += GetTheoPriceChange();

            SetBidsAndAsks(_instrument);
            // Reschedules only after requoting, so exactly one update timer is pending while
            // trading goes on.
            _manager.ScheduleTimerEvent(_updateTimerName, GetNextTimerOffset());
        }
    }

    public void HandleHeartbeat(Object? sender, TimestampedEventArgs e)
    {
        if (_manager.IsMarketAvailableForTrading(_instrument))
        {
            _manager.ProcessBaseLoggers(e.Timestamp);
        }
    }

    public void HandleMarketOpen(Object? sender, InstrumentEventArgs e)
    {
        _isClosed = false;
        // Stored here because the timer and heartbeat handlers get no instrument of their own.
        _instrument = e.Instrument;
        SetBidsAndAsks(e.Instrument);
        _manager.ScheduleTimerEvent(_updateTimerName, GetNextTimerOffset());
    }

    public void HandleMarketClose(Object? sender, InstrumentEventArgs e)
    {
        // Only sets the flag; resting orders are not touched here.
        _isClosed = true;
    }

    /// <summary>
    /// Example: theo 100.00, half spread 0.10 and a position of -5 give a skewed half spread of
    /// 0.11, so the inside bid is the tick form of 99.89 and the inside ask the tick form of
    /// 100.11. The sign of the position is dropped, so both sides widen equally.
    /// </summary>
    private void SetBidsAndAsks(IInstrument instrument)
    {
        var currInven = _manager.GetPosition(instrument);
        var skewedHalfSpread = _halfSpread + _halfSpread * Math.Abs(currInven.PositionSize) * _spreadSensitivity;
        var insideBid = instrument.ConvertPriceToTicks(_currentTheoPrice - skewedHalfSpread);
        var insideAsk = instrument.ConvertPriceToTicks(_currentTheoPrice + skewedHalfSpread);
        // Passive orders are fetched again for each side rather than shared between the two calls.
        SetBids(insideBid, _manager.GetPassiveOrders(instrument));
        SetAsks(insideAsk, _manager.GetPassiveOrders(instrument));
    }

    private void SetBids(long insideTarget, AMPassiveOrders currentPassive)
    {
        // Both removal calls take the inside target as their bound, and whatever bids remain
        // decide where new orders start.
        currentPassive.RemoveBidHigherThan(insideTarget);
        currentPassive.RemoveBidLowerThan(insideTarget);
        // With no bids left, the ladder starts at the inside target; otherwise it starts one
        // modulus below it. Example: inside 9989 on an empty side gives bids at 9989, 9987, and so
        // on down to 9969.
        var betaTarget = currentPassive.Bids.IsEmpty ? insideTarget : insideTarget - _paintModulus;

        // The loop ends only once Count exceeds _paintLevels, so it relies on each SetBid adding
        // an entry.
        while (currentPassive.Bids.Count <= _paintLevels)
        {
            currentPassive.SetBid(betaTarget, _workSize);
            betaTarget -= _paintModulus;
        }
    }

    private void SetAsks(long insideTarget, AMPassiveOrders currentPassive)
    {
        currentPassive.RemoveAskHigherThan(insideTarget);
        currentPassive.RemoveAskLowerThan(insideTarget);
        // Mirror of SetBids: the ladder starts at or one modulus above the inside ask and climbs
        // upward.
        var betaTarget = currentPassive.Asks.IsEmpty ? insideTarget : insideTarget + _paintModulus;

        while (currentPassive.Asks.Count <= _paintLevels)
        {
            currentPassive.SetAsk(betaTarget, _workSize);
            betaTarget += _paintModulus;
        }
    }

    private double GetTheoPriceChange()
    {
        return (_random.NextDouble() - _random.NextDouble()) * _priceVar;
    }

    private long GetNextTimerOffset()
    {
        // The offset is converted from seconds to milliseconds; see _updateSecs and _updateVar for
        // the range.
        return Time.SecToMillis(_updateSecs + (_random.Next(_updateVar) - _random.Next(_updateVar)));
    }
}
