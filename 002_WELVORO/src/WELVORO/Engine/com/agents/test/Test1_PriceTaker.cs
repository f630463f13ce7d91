/*
 * Sends market orders of random signed size on a randomized, repeating timer. HandleStart takes
 * the random generator, HandleMarketOpen stores the instrument and starts the timer, and each of
 * its own timer events sends an order and schedules the next one. Unlike the market maker, it
 * binds no trade or subscription handler.
 */
using welvoro.collections.time;
using welvoro.collections.utils;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.config.parent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.test;

public class Test1_PriceTaker : AMAgent
{
    private string _name;
    private AMAgentManager _manager;
    private AMAgentEventsHandler _eventsHandler;
    /// <summary>
    /// Base interval in seconds. Adding the difference of two Next(15) draws gives 16 to 44 seconds
    /// between orders.
    /// </summary>
    private long _updateSecs = 30;
    private int _updateVar = 15;
    /// <summary>
    /// Bound for each Next draw in GetMarketOrderSize, giving sizes from -49 to 49, zero included.
    /// </summary>
    private int _maxSize = 50;
    private string _updateTimerName;
    private Random _random;
    private bool _isClosed = false;
    private bool _initialized = false;
    private IInstrument? _instrument;

    public Test1_PriceTaker(string name)
    {
        _name = name;
        // Timer id checked in HandleTimerEvent, so only this agent's own timer fires orders.
        _updateTimerName = name + "-HulkSmash";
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

    public bool init()
    {
        try
        {
            _eventsHandler.OnStart += HandleStart;
            _eventsHandler.OnTimerEvent += HandleTimerEvent;
            _eventsHandler.OnHeartbeat += HandleHeartbeat;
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

    public void HandleStart(Object? sender, ConfigEventArgs e)
    {
        _random = AMRandom.Instance.GetRandomForSim((int)((IAMConfig)e.Config).MatchingMarketID);
    }

    public void HandleMarketClose(Object? sender, InstrumentEventArgs e)
    {
        _isClosed = true;
    }

    public void HandleTimerEvent(Object? sender, TimerEventArgs e)
    {
        if (e.TimerId.Equals(_updateTimerName) && _manager.IsMarketAvailableForTrading(_instrument))
        {
            // The signed random size goes straight to the manager with the ACTIVE method, a 0 and
            // an empty string as the remaining arguments.
            _manager.PlaceMarketOrder(_instrument, GetMarketOrderSize(),
                welvoro.model.api.com.financial.orders.MarketOrderMethod.ACTIVE, 0, "");
            // Rescheduling happens only inside the availability check. Once the market is
            // unavailable the chain stops until the next market open.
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
        _instrument = e.Instrument;
        // Needs _random set by HandleStart, because the offset draws on it.
        _manager.ScheduleTimerEvent(_updateTimerName, GetNextTimerOffset());
    }

    private long GetNextTimerOffset()
    {
        return Time.SecToMillis(_updateSecs + (_random.Next(_updateVar) - _random.Next(_updateVar)));
    }

    private long GetMarketOrderSize()
    {
        // Example: draws of 40 and 12 give 28, and draws of 5 and 30 give -25.
        return _random.Next(_maxSize) - _random.Next(_maxSize);
    }
}
