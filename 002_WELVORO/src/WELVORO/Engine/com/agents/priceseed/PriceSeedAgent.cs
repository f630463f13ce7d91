/*
 * Seeds a two-sided quote for one configured symbol at each market open, then steps aside once
 * other participants make the book two-sided. HandleStart must run first, because every other
 * handler ignores any instrument whose symbol differs from the configured one. While the market is
 * tradable, each order-book update with both sides refreshes the stored mid and half spread, so
 * the next open quotes around the last observed mid. At close it prints that mid and the
 * wall-clock time since the latest open.
 */
namespace welvoro.engine.com.agents.priceseed;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.orders;
using welvoro.model.api.com.financial.securities;
using welvoro.collections.utils;
using C5;
using welvoro.collections.time;
using System.Diagnostics;

public class PriceSeedAgent : AMAgent
{

    string _name;
    string _symbol;

    AMAgentManager _manager;
    AMAgentEventsHandler _eventsHandler;

    /// <summary>
    /// Starting half spread and mid used for the first open: the seed quotes go at 99.5 and 100.5,
    /// converted to ticks by the instrument.
    /// </summary>
    double _halfSpread = 0.5;
    double _lastLiveMidprice = 100;
    long _defaultQty = 100;
    /// <summary>
    /// Started at each matching open and read at close to report real elapsed time for the
    /// simulated session.
    /// </summary>
    Stopwatch _sw;

    bool _initialized;
    public string Name { get => _name; set => _name = value; }

    public AMAgentManager Manager { get => _manager; set => _manager = value; }
    public AMAgentEventsHandler EventsHandler { get => _eventsHandler; set => _eventsHandler = value; }
    public bool Initialized { get => _initialized; set => _initialized = value; }

    public PriceSeedAgent(String name)
    {
        _name = name;
    }
    /// <summary>
    /// Wires the four handlers; the manager and events handler properties must already be set, and
    /// any exception is printed and then rethrown.
    /// </summary>
    public bool init()
    {
        try
        {
            _eventsHandler.OnMarketOpen += HandleMarketOpen;
            _eventsHandler.OnStart += HandleStart;
            _eventsHandler.OnOrderBook += HandleOrderBook;
            _eventsHandler.OnMarketClose += HandleMarketClose;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
        return true;
    }

    /// <summary>
    /// Takes the symbol from the config; any config of another type stops the start with an
    /// exception.
    /// </summary>
    public void HandleStart(object? sender, ConfigEventArgs config)
    {
        if (config.Config is PriceSeedAgent_SimpleConfig pConfig && config.Config is not null)
        {
            _symbol = pConfig.Symbol;

        }
        else
        {
            throw new Exception("Incorrect Configuration Type");
        }
    }

    public void HandleMarketOpen(object? sender, InstrumentEventArgs e)
    {

        if(e.Instrument.Symbol == _symbol)
        {
            _sw = Stopwatch.StartNew();

            IInstrument instr = e.Instrument;
            // Clearing before setting replaces any seed quotes left from an earlier session with
            // exactly one bid and one ask.
            AMPassiveOrders passives = _manager.GetPassiveOrders(instr);              
            long ask = instr.ConvertPriceToTicks(_lastLiveMidprice + _halfSpread);
            long bid = instr.ConvertPriceToTicks(_lastLiveMidprice - _halfSpread);

            passives.Clear();
            passives.SetBid(bid, _defaultQty);
            passives.SetAsk(ask, _defaultQty);
        }
        
    }

    void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        if (e.Instrument.Symbol == _symbol)
        {
            // Milliseconds times 0.001 gives seconds, e.g. 2500 ms prints as 2.5.
            String elapsedSeconds = Convert.ToString(_sw.ElapsedMilliseconds * 0.001);
            String outputString = "{0} : {1} Closing price {2} . Simulated in {3} seconds";

            Console.WriteLine(outputString, Time.NanosToDate(e.Timestamp).Date.ToString(), 
                _symbol,
                Convert.ToString(_lastLiveMidprice), elapsedSeconds);
        }
    }

    void HandleOrderBook(object? sender, OrderBookEventArgs e)
    {

        if (e.Instrument.Symbol == _symbol)
        {
            // Mid and spread are learned only while trading is allowed, and only from books with
            // both sides, so a one-sided book keeps the previous values.
            if (_manager.IsMarketAvailableForTrading(e.Instrument))
            {

                double newMid = (double)e.OrderBook.Midprice;
                if (e.OrderBook.HasBothSides())
                {
                    _lastLiveMidprice = newMid;
                    // Half of the best ask minus best bid, e.g. 101 and 99 give 1, so the next
                    // open quotes mid plus or minus 1.
                    _halfSpread = 0.5 * ((double)e.OrderBook.BestAsk.Price - (double)e.OrderBook.BestBid.Price);
                }
            }

            AMPassiveOrders passiveOrdersOrderBook = _manager.GetPassiveOrders(e.Instrument);
            if (passiveOrdersOrderBook.Asks.Count > 0 || passiveOrdersOrderBook.Bids.Count > 0)
            {
                // The seed quotes are withdrawn only when the book without this agent's own orders
                // has both sides, meaning other orders now provide a two-sided market.
                if (_manager.GetOrderBookXOwnOrders(e.Instrument).HasBothSides())
                {
                    passiveOrdersOrderBook.Clear();
                }
            }
        }
    }
}
