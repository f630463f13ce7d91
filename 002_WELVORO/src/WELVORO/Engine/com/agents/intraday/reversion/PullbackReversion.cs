/*
 * Builds timer-driven intraday bars for each instrument and trades pullbacks across the EMA of
 * closes. An instrument's stream and Signaler are created at its first market open, but only if it
 * has an entry in _expectedPosition; one TimerKeeper shared by every instrument is created with
 * the first of them. Each TriggerMillis the timer calls CloseBars, which has each Signaler close
 * its bar and run a long and a short LongShortSignaler over that bar. When exactly one of them
 * fires, CloseBars turns its direction and price into a target sized by CalcTargetSize, with
 * bounds set StopMultiplier mean bar ranges either side of the entry.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.collections.time;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.marketdata;
using welvoro.model.api.com.financial.securities;

namespace welvoro.engine.com.agents.intraday.reversion;

public class PullbackReversion : IntradayAgent
{
    private string _timerName;
    private TimerKeeper? _timerKeeper;
    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();

    public PullbackReversion(string name) : base(name)
    {
        _timerName = "SignalTimer_" + name;
    }

    public override bool init()
    {
        base.init();
        EventsHandler.OnStart += HandleStart;
        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        return true;
    }

    new public void HandleStart(object? sender, ConfigEventArgs e)
    {
        if (GetFlatOnClose)
        {
            // With GetFlatOnClose set, sizing works on TriggerMillis bars, so the scaler uses bars
            // per year; otherwise it uses sessions per year.
            AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / TriggerMillis);
        }
        else
        {
            AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
        }
    }

    /// <summary>
    /// When flat on close, sizing uses this instrument's intraday stream unless a stream is passed;
    /// that lookup throws if the instrument never got a stream. Otherwise the base sizing runs
    /// without a stream.
    /// </summary>
    public override long CalcTargetSize(IInstrument inst, OHLCVStream stream = null)
    {
        if (!GetFlatOnClose)
        {
            return base.CalcTargetSize(inst);
        }
        else
        {
            if (stream == null) { stream = _ohlcvs[inst]; }
            return base.CalcTargetSize(inst, stream);
        }
    }

    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e)
    {
        // The second test keeps a repeat open of the same instrument from adding a duplicate key,
        // which Dictionary.Add would reject.
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument))
        {
            OHLCVStream os = new OHLCVStream(Lookback);
            _ohlcvs.Add(e.Instrument, os);
            _signalers.Add(e.Instrument, new Signaler(os));
            if (_timerKeeper is null)
            {
                // The timer is created once and drives the bar close for every instrument
                // together.
                _timerKeeper = new TimerKeeper(_timerName, TriggerMillis, EventsHandler, Manager);
                _timerKeeper.OnTimerFire += CloseBars;
            }
        }
        // Once _agentSymbols is empty the handler unsubscribes itself, so later opens create no
        // streams.
        if (_agentSymbols.Count == 0)
        {
            EventsHandler.OnMarketOpen -= HandleFirstMarketOpen;
        }
    }

    private void HandleTimeAndSales(object? sender, TimeAndSalesEventArgs e)
    {
        // Trades for an instrument without a stream throw here, since the dictionary indexer is
        // used.
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }

    private void CloseBars(object? sender, EventArgs args)
    {
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers)
        {
            var returnVals = pair.Value.UpdateTarget();
            // A zero direction means neither or both signalers fired, so no target is set.
            if (returnVals.Item1 != 0)
            {
                // Example: mean range 0.4 and StopMultiplier 2 give amt 0.8, so a long entry at
                // 50.0 gets bounds 49.2 and 50.8.
                double amt = _ohlcvs[pair.Key].Ranges.getMean() * StopMultiplier;
                if (returnVals.Item1 > 0.0)
                {
                    IntradayTarget t = new IntradayTarget(returnVals.Item2, CalcTargetSize(pair.Key), true, returnVals.Item2 - amt, returnVals.Item2 + amt);
                    SetTarget(pair.Key, t);
                }
                else if (returnVals.Item1 < 0.0)
                {
                    IntradayTarget t = new IntradayTarget(returnVals.Item2, -CalcTargetSize(pair.Key), true, returnVals.Item2 + amt, returnVals.Item2 - amt);
                    SetTarget(pair.Key, t);
                }
            }
        }
    }

    class Signaler
    {
        private int _setupDirection;
        private OHLCV _lastBar;
        private OHLCVStream Stream { get; }
        private LongShortSignaler _longSignal, _shortSignal;
        public Signaler(OHLCVStream stream)
        {
            Stream = stream;
            _longSignal = new LongShortSignaler(true, Stream);
            _shortSignal = new LongShortSignaler(false, Stream);
        }

        public (int, double) UpdateTarget()
        {
            // When CloseBar yields no bar, neither sub-signaler is updated, so their previous bar
            // stays unchanged.
            OHLCV? curBar = Stream.CloseBar();
            if (curBar == null)
            {
                return (0, 0);
            }
            (int, double) dirLong = _longSignal.UpdateTarget(curBar);
            (int, double) dirShort = _shortSignal.UpdateTarget(curBar);

            // Only a lone signal passes; if both fire on the same bar they cancel to (0, 0).
            if (dirLong.Item1 == 0 && dirShort.Item1 != 0) { return dirShort; }
            if (dirShort.Item1 == 0 && dirLong.Item1 != 0) { return dirLong; }
            return (0, 0);
        }
    }

    /// <summary>
    /// Two-step state machine over bar closes against the EMA: a cross in the watched direction
    /// arms a setup, and the next cross back fires it and disarms.
    /// </summary>
    class LongShortSignaler
    {
        private int _setupDirection;
        private OHLCV _lastBar;
        private bool _isLong;
        public OHLCVStream Stream { get; }

        public LongShortSignaler(bool isLong, OHLCVStream stream)
        {
            Stream = stream;
            _isLong = isLong;
        }
        public (int, double) UpdateTarget(OHLCV curBar)
        {
            (int, double) retVal = (0, 0);
            // Warm-up: nothing is evaluated until Closes holds at least half its capacity, e.g. 10
            // of 20.
            if (Stream.Closes.getLength() >= Stream.Closes.getMaxSize() / 2)
            {
                // diff is taken from the previous bar, so together with curBar it tells whether
                // the close crossed the EMA on this bar.
                double diff = (_lastBar.Close - Stream.Closes.getEMA());
                switch (_setupDirection)
                {
                    case 0:
                        if (_isLong)
                        {
                            // Long side arms (state 1) when the previous close was below the EMA
                            // and the current one is above it.
                            if (diff < 0 && curBar.Close > Stream.Closes.getEMA())
                            {
                                _setupDirection = 1;
                            }
                        }
                        else
                        {
                            // Short side arms (state -1) on the opposite cross, from above the EMA
                            // to below it.
                            if (diff > 0 && curBar.Close < Stream.Closes.getEMA())
                            {
                                _setupDirection = -1;
                            }
                        }

                        break;

                    case 1:
                        // An armed long fires on the cross back down, giving direction 1 priced at
                        // this bar's high.
                        if (diff > 0 && curBar.Close < Stream.Closes.getEMA())
                        {
                            _setupDirection = 0;
                            retVal = (1, curBar.High);
                        }
                        break;

                    case -1:
                        // An armed short fires on the cross back up, giving direction -1 priced at
                        // this bar's low.
                        if (diff < 0 && curBar.Close > Stream.Closes.getEMA())
                        {
                            _setupDirection = 0;
                            retVal = (-1, curBar.Low);
                        }
                        break;
                }
            }
            // Set on every call, warm-up included, so the next call compares against this bar.
            _lastBar = curBar;
            return retVal;
        }
    }
}
