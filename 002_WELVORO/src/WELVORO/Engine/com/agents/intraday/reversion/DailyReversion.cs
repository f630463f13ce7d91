/*
 * Places at most one mean-reversion target per instrument per trading day. Each instrument's
 * trades feed an OHLCVStream that is created at its first market open and whose bar is closed at
 * each market close, so one bar spans one session. On the first trade of a session for which the
 * manager reports the market as tradable, FireTarget reads the last closed bar's price return and
 * fades it: after an up session it places a long entry below the trade price, after a down session
 * a short entry above it. The per-day flag is cleared at both open and close.
 */
using welvoro.engine.com.agents.helpers;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.collections.time;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;

namespace welvoro.engine.com.agents.intraday.reversion;

public class DailyReversion : IntradayAgent
{
    private Dictionary<IInstrument, OHLCVStream> _ohlcv = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, bool> _setTargetsForDay = new Dictionary<IInstrument, bool>();

    public DailyReversion(string name) : base(name) { }

    public override bool init()
    {
        base.init();

        EventsHandler.OnStart += HandleStart;
        EventsHandler.OnMarketOpen += HandleMarketOpen;
        EventsHandler.OnMarketClose += HandleMarketClose;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        return true;
    }

    new public void HandleStart(object? sender, ConfigEventArgs e)
    {
        // Bars here are whole sessions, so returns are annualized by the square root of trading
        // days per year.
        AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
    }

    private void HandleMarketOpen(object? sender, InstrumentEventArgs e)
    {
        OHLCVStream os;
        // The stream is kept across days so the range average covers up to Lookback past sessions.
        if (!_ohlcv.TryGetValue(e.Instrument, out os))
        {
            os = new OHLCVStream(Lookback);
            _ohlcv.Add(e.Instrument, os);
        }
        _setTargetsForDay[e.Instrument] = false;
    }

    private void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        _ohlcv[e.Instrument].CloseBar();
        _setTargetsForDay[e.Instrument] = false;
    }

    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e)
    {
        // Buy-side trades are passed as +1 and all others as -1. The stream must already exist,
        // which requires a prior market open for this instrument.
        _ohlcv[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
        // The flag is set even when FireTarget places nothing, so a zero return or a first day
        // with no closed bar skips the whole session.
        if (!_setTargetsForDay[e.Instrument] && Manager.IsMarketAvailableForTrading(e.Instrument))
        {
            FireTarget(e.Instrument, e.TimeAndSales.Price);
            _setTargetsForDay[e.Instrument] = true;
        }
    }

    private void FireTarget(IInstrument inst, double price)
    {
        OHLCVStream os = _ohlcv[inst];
        // On the first day no bar has been closed yet, so no target is set.
        if (os.OHLCVs.Length > 0)
        {
            OHLCV? cB = os.OHLCVs.LastT;
            if (cB.PriceReturn > 0)
            {
                double aR = os.Ranges.getMean();
                // Example: price 100, mean range 2, Parameter 0.5 gives entry 99; with
                // StopMultiplier 1.5, pos is 3, so the bounds are 96 and 102.
                double entryPrice = price - aR * Parameter;
                double pos = StopMultiplier * aR;
                IntradayTarget t = new IntradayTarget(entryPrice, CalcTargetSize(inst), false, entryPrice - pos, entryPrice + pos);
                SetTarget(inst, t);
            }
            else if (cB.PriceReturn < 0)
            {
                double aR = os.Ranges.getMean();
                double entryPrice = price + aR * Parameter;
                double pos = StopMultiplier * aR;
                // Short mirror of the long case: negative size, and the bound order is swapped so
                // each bound sits on the same relative side for the position.
                IntradayTarget t = new IntradayTarget(entryPrice, -CalcTargetSize(inst), false, entryPrice + pos, entryPrice - pos);
                SetTarget(inst, t);
            }
        }
    }
}
