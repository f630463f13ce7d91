/*
 * Runs a trend-following agent on the same event sequence as the mean reverter. The start event
 * stores the config and funds the account. Market opens add a TradeReturnsCollector for each
 * listed symbol and start one shared timer. Each tick feeds every collector, tests its mean change
 * for a trend and rearms the timer. The config must be set before the first open, since later
 * handlers read it unchecked.
 */
namespace welvoro.engine.com.agents.momentum;
using MathNet.Numerics.Distributions;
using welvoro.collections.time;
using welvoro.engine.com.agents.helpers;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;

/// <summary>
/// Trend follower: every UpdateSecs it takes the price change of each of its symbols, and when the
/// changes over the last WindowLength seconds trend with a probability above ProbabilityThreshold,
/// it buys or sells TradeFraction of its buying or shorting power in the trend's direction.
/// </summary>
public class MomentumTrader : AMAgent
{
    string _name;
    string _timerName;
    AMAgentManager _manager;
    AMAgentEventsHandler _eventsHandler;
    bool _initialized;
    MomentumTrader_ExternalConfig _config;
    /// <summary>
    /// Keyed by instrument; an entry is added on the first open and never removed.
    /// </summary>
    Dictionary<IInstrument, TradeReturnsCollector> _returns = new Dictionary<IInstrument, TradeReturnsCollector>();

    public MomentumTrader(string name)
    {
        _name = name;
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
        if (e.Config is not MomentumTrader_ExternalConfig config)
        {
            throw new Exception("Incorrect Configuration Type");
        }
        _config = config;
        _manager.Inventory.InitializeAccount(config.InitialAgentCash);
    }

    void HandleMarketOpen(object? sender, InstrumentEventArgs e)
    {
        // A repeated open keeps the existing collector and its gathered changes.
        if (_config.AgentSymbols.Contains(e.Instrument.Symbol) && !_returns.ContainsKey(e.Instrument))
        {
            _returns.Add(e.Instrument, new TradeReturnsCollector(_eventsHandler, e.Instrument, _config.WindowLength));
        }
        // Keeps one pending timer no matter how many instruments open.
        if (!_manager.HasTimerEvent(_timerName))
        {
            _manager.ScheduleTimerEvent(_timerName, Time.SecToMillis(_config.UpdateSecs));
        }
    }

    void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        // A close on any instrument stops updates for every symbol until a later open reschedules.
        _manager.CancelTimerEvent(_timerName);
    }

    void HandleTimerEvent(object? sender, TimerEventArgs e)
    {
        // Timer events for other ids pass through this handler too, so they are skipped.
        if (!e.TimerId.Equals(_timerName))
        {
            return;
        }
        _manager.ProcessBaseLoggers(e.Timestamp);
        foreach (var pair in _returns)
        {
            // Fed before the statistics are read, so this tick's change counts.
            pair.Value.Enqueue(e.Timestamp);
            TradeReturnsCollector returns = pair.Value;
            // The guard needs more than two changes and a nonzero StDev, because a zero StDev
            // would make the z below divide by zero.
            if (returns.Count > 2 && returns.StDev > 0 && _manager.IsMarketAvailableForTrading(pair.Key))
            {
                // How many standard errors the mean change lies from zero, read as the
                // probability that the prices trend.
                double z = returns.Mean / (returns.StDev / Math.Sqrt(returns.Count));
                // A mean of 0.02, StDev 0.05 and 25 changes give z = 0.02 / 0.01 = 2, whose CDF of
                // about 0.977 clears a 0.95 threshold.
                if (Normal.CDF(0, 1, Math.Abs(z)) > _config.ProbabilityThreshold)
                {
                    // Follows the trend: a positive z buys and a negative z sells.
                    Trade(pair.Key, Math.Sign(z));
                }
            }
        }
        _manager.ScheduleTimerEvent(_timerName, Time.SecToMillis(_config.UpdateSecs));
    }

    void Trade(IInstrument instrument, int direction)
    {
        AMOrderBook book = _manager.GetOrderBookForInstrument(instrument);
        if (book == null || !book.HasBothSides())
        {
            return;
        }
        // Buying draws on buying power and selling on shorting power.
        double power = direction > 0 ? _manager.Inventory.BuyingPower : _manager.Inventory.ShortingPower;
        // With TradeFraction 0.05, power 20000 and midprice 40 this gives 25 shares. A result
        // under 0.5 rounds to zero, and then no order is placed.
        long size = (long)Math.Round(_config.TradeFraction * power / book.Midprice);
        if (size > 0)
        {
            _manager.PlaceMarketOrder(instrument, direction * size, MarketOrderMethod.AGGRESSIVE, 0);
        }
    }
}
