/*
 * Runs a mean-reversion agent on engine events. init subscribes four handlers: the start event
 * stores the config and funds the account, each market open adds a VWapCrossoverCollector for a
 * listed symbol and starts one shared timer, and each tick feeds every collector, trades against
 * an extreme z-score and rearms the timer. The config must arrive before the first market open,
 * because the open and timer handlers read it without a null check.
 */
namespace welvoro.engine.com.agents.meanreversion;
using MathNet.Numerics.Distributions;
using welvoro.collections.time;
using welvoro.engine.com.agents.helpers;
using welvoro.engine.com.agents.momentum;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

/// <summary>
/// Mean reverter: every UpdateSecs it compares the VWAP of the last UpdateSecs seconds of each of
/// its symbols with the VWAP of the last WindowLength seconds. Once DiffsToCollect differences are
/// gathered, a difference wider than ProbabilityThreshold of the past ones makes it trade
/// TradeFraction of its buying or shorting power against the difference.
/// </summary>
public class MeanReversionTrader : AMAgent
{
    string _name;
    string _timerName;
    AMAgentManager _manager;
    AMAgentEventsHandler _eventsHandler;
    bool _initialized;
    MeanReversionTrader_ExternalConfig _config;
    /// <summary>
    /// One collector per instrument. An entry is added once and never removed, so a reopened market
    /// keeps its history.
    /// </summary>
    Dictionary<IInstrument, VWapCrossoverCollector> _crossovers = new Dictionary<IInstrument, VWapCrossoverCollector>();

    public MeanReversionTrader(string name)
    {
        _name = name;
        // One timer name for the whole agent, so a single timer drives every symbol.
        _timerName = name + "-Update";
    }

    public string Name { get => _name; set => _name = value; }
    public AMAgentManager Manager { get => _manager; set => _manager = value; }
    public AMAgentEventsHandler EventsHandler { get => _eventsHandler; set => _eventsHandler = value; }
    public bool Initialized { get => _initialized; set => _initialized = value; }

    public bool init()
    {
        _eventsHandler.OnStart += HandleStart;
        _eventsHandler.OnMarketOpen += HandleMarketOpen;
        _eventsHandler.OnMarketClose += HandleMarketClose;
        _eventsHandler.OnTimerEvent += HandleTimerEvent;
        return true;
    }

    void HandleStart(object? sender, ConfigEventArgs e)
    {
        if (e.Config is not MeanReversionTrader_ExternalConfig config)
        {
            throw new Exception("Incorrect Configuration Type");
        }
        _config = config;
        _manager.Inventory.InitializeAccount(config.InitialAgentCash);
    }

    void HandleMarketOpen(object? sender, InstrumentEventArgs e)
    {
        // A repeated open for the same instrument leaves its existing collector in place.
        if (_config.AgentSymbols.Contains(e.Instrument.Symbol) && !_crossovers.ContainsKey(e.Instrument))
        {
            _crossovers.Add(e.Instrument, new VWapCrossoverCollector(_eventsHandler, e.Instrument, _config.UpdateSecs, _config.WindowLength, _config.DiffsToCollect));
        }
        // Instruments open one after another, and this check keeps a single pending timer instead
        // of one per open.
        if (!_manager.HasTimerEvent(_timerName))
        {
            _manager.ScheduleTimerEvent(_timerName, Time.SecToMillis(_config.UpdateSecs));
        }
    }

    void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        // Any one instrument closing stops the shared timer for all symbols until the next open
        // rearms it.
        _manager.CancelTimerEvent(_timerName);
    }

    void HandleTimerEvent(object? sender, TimerEventArgs e)
    {
        // Every timer event reaches this handler, so ticks for other timer ids are ignored.
        if (!e.TimerId.Equals(_timerName))
        {
            return;
        }
        _manager.ProcessBaseLoggers(e.Timestamp);
        foreach (var pair in _crossovers)
        {
            VWapCrossoverCollector crossover = pair.Value;
            // The diff is recorded first, so the z-score read next includes this tick.
            crossover.EnqueueDiff(e.Timestamp);
            double z = crossover.VwapDiffZscore;
            // With a threshold of 0.95, the standard normal CDF of |z| exceeds it only when |z| is
            // above about 1.645.
            if (crossover.AreDiffsWarmed && double.IsFinite(z) && _manager.IsMarketAvailableForTrading(pair.Key)
                && Normal.CDF(0, 1, Math.Abs(z)) > _config.ProbabilityThreshold)
            {
                // Trades against the move: z = 2 gives direction -1, a sell, and z = -2 gives a
                // buy.
                Trade(pair.Key, -Math.Sign(z));
            }
        }
        // Rearmed on every tick, whether or not anything traded.
        _manager.ScheduleTimerEvent(_timerName, Time.SecToMillis(_config.UpdateSecs));
    }

    void Trade(IInstrument instrument, int direction)
    {
        AMOrderBook book = _manager.GetOrderBookForInstrument(instrument);
        if (book == null || !book.HasBothSides())
        {
            return;
        }
        double power = direction > 0 ? _manager.Inventory.BuyingPower : _manager.Inventory.ShortingPower;
        // TradeFraction 0.1, power 100000 and midprice 50 give 200 shares. Math.Round rounds
        // halves to even, so 2.5 becomes 2.
        long size = (long)Math.Round(_config.TradeFraction * power / book.Midprice);
        // A size that rounds to zero places no order.
        if (size > 0)
        {
            _manager.PlaceMarketOrder(instrument, direction * size, MarketOrderMethod.AGGRESSIVE, 0);
        }
    }
}
