/*
 * Scalps large deviations of bar closes from their rolling mean. At its first market open, each
 * instrument with an entry in _expectedPosition gets an OHLCVStream and a Signaler, and one shared
 * TimerKeeper calls CloseBars each TriggerMillis. Each tick the Signaler closes the bar, and both
 * LongShortSignalers record the absolute gap between the close and the mean of closes and take its
 * z-score; once their history is full, the long side fires when the close is below the mean with z
 * above Parameter, and the short side when the close is above it. CloseBars turns a fire into a
 * target whose entry is already marked triggered, at the close price, and then blocks that
 * instrument until a tick's z-score falls to EPSILON or below.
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

public class ScalperReversion : IntradayAgent
{
    string _timerName;
    TimerKeeper? _timerKeeper;
    /// <summary>
    /// Each instrument's last fire direction, which blocks re-entry on that instrument only.
    /// </summary>
    private Dictionary<IInstrument, int> _lastFireDirection = new Dictionary<IInstrument, int>();
    private Dictionary<IInstrument, OHLCVStream> _ohlcvs = new Dictionary<IInstrument, OHLCVStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();
    /// <summary>
    /// Tolerance for comparing the stored ±1 directions and the z-score against zero.
    /// </summary>
    private static double EPSILON = 1e-6;
    public ScalperReversion(string name) : base(name) {
        _timerName = "SignalTimer_" + name;
    }

    public override bool init()
    {
        base.init();
        EventsHandler.OnStart += HandleStart;
        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        EventsHandler.OnMarketClose += HandleMarketClose;
        return true;
    }

    new public void HandleStart(object? sender, ConfigEventArgs e)
    {
        if (GetFlatOnClose)
        {
            AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / TriggerMillis);
        }
        else
        {
            AnnualizedScaler = Math.Sqrt(Time.MillisPerTradingYear / Time.MillisPerTradingDay);
        }
    }

    /// <summary>
    /// When flat on close, sizing uses this instrument's intraday stream unless a stream is passed;
    /// otherwise the base sizing runs without one.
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

    private void HandleMarketClose(object? sender, InstrumentEventArgs e)
    {
        // Any instrument's close calls ResetEOD on every signaler, not just that instrument's.
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers)
        {
            pair.Value.ResetEOD();
        }
    }

    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e) {
        // The second test keeps a repeat open from adding a duplicate key, which Dictionary.Add
        // would reject.
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument))
        {
            OHLCVStream os = new OHLCVStream(Lookback);
            _ohlcvs.Add(e.Instrument, os);
            _signalers.Add(e.Instrument, new Signaler(os, this));
            if (_timerKeeper is null)
            {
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
        _ohlcvs[e.Instrument].AddTrade(e.Timestamp, e.TimeAndSales.Price, e.TimeAndSales.Size, e.TimeAndSales.Side == SideEnum.BUY ? 1 : -1);
    }

    private void CloseBars(object? sender, EventArgs args)
    {
        foreach (KeyValuePair<IInstrument, Signaler> pair in _signalers)
        {
            // Bars close on every tick even when the instrument is blocked, so the z-score history
            // keeps growing.
            var retVal = pair.Value.UpdateTarget();
            IntradayTarget? prevTarget = GetTarget(pair.Key);
            if((prevTarget == null) || (prevTarget.EntryTriggered == false))
            {
                // GetValueOrDefault gives 0 for instruments that never fired, so they skip the
                // block check.
                if(_lastFireDirection.GetValueOrDefault(pair.Key)>EPSILON)
                {
                    // Still stretched after a fire: skip this tick. Once z drops to EPSILON or
                    // below the block clears, and this same tick may fire again.
                    if(retVal.Item3 > EPSILON)
                        continue;
                    _lastFireDirection[pair.Key] = 0;
                }
                else if(_lastFireDirection.GetValueOrDefault(pair.Key)<-EPSILON)
                {
                    if(retVal.Item3 > EPSILON)
                        continue;
                    _lastFireDirection[pair.Key] = 0;
                }
                // Example: mean range 0.5 and StopMultiplier 3 give amt 1.5; a long at 98.5 gets
                // bounds 97.0 and 100.0.
                double amt = _ohlcvs[pair.Key].Ranges.getMean() * StopMultiplier;
                if(retVal.Item1 > 0.0)
                {
                    IntradayTarget t = new IntradayTarget(retVal.Item2, CalcTargetSize(pair.Key), false, retVal.Item2 - amt, retVal.Item2 + amt);
                    // Unlike the other reversion agents here, the target is stored with its entry
                    // already marked triggered.
                    t.TriggerEntry();
                    SetTarget(pair.Key, t);
                    // Records the fire direction so the block above applies from the next tick.
                    _lastFireDirection[pair.Key] = 1;
                }
                else if(retVal.Item1 < 0.0)
                {
                    IntradayTarget t = new IntradayTarget(retVal.Item2, -CalcTargetSize(pair.Key), false, retVal.Item2 + amt, retVal.Item2 - amt);
                    t.TriggerEntry();
                    SetTarget(pair.Key, t);
                    _lastFireDirection[pair.Key] = -1;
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
        public Signaler(OHLCVStream stream, IntradayAgent agent)
        {
            Stream = stream;
            _longSignal = new LongShortSignaler(true, Stream, agent);
            _shortSignal = new LongShortSignaler(false, Stream, agent);
        }

        public (int, double, double) UpdateTarget()
        {
            // A missing bar returns z-score 0, which also clears any block in CloseBars.
            OHLCV? curBar = Stream.CloseBar();
            if (curBar == null)
            {
                return (0, 0, 0);
            }
            (int, double, double) dirLong = _longSignal.UpdateTarget(curBar);
            (int, double, double) dirShort = _shortSignal.UpdateTarget(curBar);

            if (dirLong.Item1 == 0 && dirShort.Item1 != 0) { return dirShort; }
            if (dirShort.Item1 == 0 && dirLong.Item1 != 0) { return dirLong; }
            // With no lone signal, the long side's z-score is still passed on so CloseBars can
            // decide whether to clear the block.
            return (0, 0, dirLong.Item3);
        }

        public void ResetEOD()
        {
            _longSignal.ResetSetup();
            _shortSignal.ResetSetup();
        }
    }

    class LongShortSignaler
    {
        private int _setupDirection;
        private OHLCV _lastBar;
        private bool _isLong;
        private DoubleStream _diffs;
        public OHLCVStream Stream { get; }
        private IntradayAgent _agent;

        public LongShortSignaler(bool isLong, OHLCVStream stream, IntradayAgent agent)
        {
            _agent = agent;
            Stream = stream;
            _isLong = isLong;
            // The gap history has the same capacity as Closes, so signals need that many closed
            // bars first.
            _diffs = new DoubleStream(stream.Closes.getMaxSize());
        }
        public (int, double, double) UpdateTarget(OHLCV curBar)
        {
            // Example: mean 100 and close 98.5 give diff -1.5, and 1.5 is stored; with z 2.3 and
            // Parameter 2, the long side fires at 98.5.
            double diff = (curBar.Close - Stream.Closes.getMean());
            _diffs.Add(Math.Abs(diff));
            // The z-score is taken after the current gap is added, so it is part of the sample it
            // is scored against.
            double zscore = _diffs.getZscore(Math.Abs(diff));

            (int, double, double) retVal = (0, 0, zscore);
            
            if (_diffs.isFull())
            {
                if (_isLong)
                {
                    if (diff < 0.0 && zscore > _agent.Parameter)
                    {
                        retVal = (1, curBar.Close, zscore);
                    }
                }
                else
                {
                    if (diff > 0.0 && zscore > _agent.Parameter)
                    {
                        retVal = (-1, curBar.Close, zscore);
                    }
                }
            }
            
            return retVal;
        }
        
        public void ResetSetup()
        {
            _setupDirection = 0;
        }
    }
}
