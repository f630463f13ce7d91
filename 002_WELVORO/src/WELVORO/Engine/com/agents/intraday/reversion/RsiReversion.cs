/*
 * Trades fades of RSI on timer-closed bars. At its first market open, each instrument with an
 * entry in _expectedPosition gets an RsiStream and a Signaler, and one TimerKeeper shared by every
 * instrument calls CloseBars each TriggerMillis. Each tick the Signaler closes the bar and, once
 * RSI is ready and not exactly 50, proposes a short above 50 or a long below 50, priced from the
 * last close shifted by CalcReturnToX. CloseBars sets that target only while the instrument's
 * current target has not had its entry triggered. With GetFlatOnClose set, the streams are reset
 * at the close so RSI starts again each session.
 */
using welvoro.core.com.agent.execution;
using welvoro.core.com.agent.tools;
using welvoro.collections.buffers;
using welvoro.collections.containers;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.engine.com.agents.intraday.reversion;

public class RsiReversion : IntradayAgent
{
    private string _timerName;
    private TimerKeeper? _timerKeeper;
    private bool _opened;
    private Dictionary<IInstrument, RsiStream> _ohlcvs = new Dictionary<IInstrument, RsiStream>();
    private Dictionary<IInstrument, Signaler> _signalers = new Dictionary<IInstrument, Signaler>();

    public RsiReversion(string name) : base(name)
    {
        _timerName = "SignalTimer_" + name;
    }

    public override bool init()
    {
        base.init();
        EventsHandler.OnMarketOpen += HandleFirstMarketOpen;
        EventsHandler.OnTimeAndSales += HandleTimeAndSales;
        EventsHandler.OnStart += HandleStart;
        return true;
    }

    private void HandleStart(object? sender, ConfigEventArgs e)
    {
        if (GetFlatOnClose)
        {
            // These handlers are added at start rather than in init, and only for flat-on-close
            // runs.
            EventsHandler.OnMarketOpen += HandleMarketOpenRsi;
            EventsHandler.OnMarketClose += HandleMarketCloseRsi;
        }
    }

    private void HandleFirstMarketOpen(object? sender, InstrumentEventArgs e)
    {
        // Guards against instruments without an expected position and against a second stream for
        // the same instrument.
        if (_expectedPosition.ContainsKey(e.Instrument) && !_ohlcvs.ContainsKey(e.Instrument))
        {
            RsiStream os = new RsiStream(Lookback);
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

    private void HandleMarketOpenRsi(object? sender, InstrumentEventArgs e)
    {
        // One flag covers all instruments: the first open sets it, and the first close after that
        // resets every stream.
        if (!_opened)
        {
            _opened = true;
        }
    }

    private void HandleMarketCloseRsi(object? sender, InstrumentEventArgs e)
    {
        // The flag makes later close events in the same session do nothing until another open sets
        // it again.
        if (_opened)
        {
            _opened = false;
            foreach (KeyValuePair<IInstrument, RsiStream> pair in _ohlcvs)
            {
                pair.Value.ResetStreams();
            }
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
            // UpdateTarget runs before the target check, so bars are closed on every tick even
            // when the signal is ignored.
            var retVal = pair.Value.UpdateTarget();
            IntradayTarget? prevTarget = GetTarget(pair.Key);
            // A pending target can be replaced each tick; once its entry has triggered, new
            // signals are ignored.
            if ((prevTarget == null) || (prevTarget.EntryTriggered == false))
            {
                if (retVal.Item1 != 0)
                {
                    // Bounds use the mean bar range of the plain OHLCVStream inside the RsiStream.
                    double amt = _ohlcvs[pair.Key].Stream.Ranges.getMean() * StopMultiplier;
                    if (retVal.Item1 > 0.0)
                    {
                        IntradayTarget t = new IntradayTarget(retVal.Item2, CalcTargetSize(pair.Key), false, retVal.Item2 - amt, retVal.Item2 + amt);
                        SetTarget(pair.Key, t);
                    }
                    else if (retVal.Item1 < 0.0)
                    {
                        IntradayTarget t = new IntradayTarget(retVal.Item2, -CalcTargetSize(pair.Key), false, retVal.Item2 + amt, retVal.Item2 - amt);
                        SetTarget(pair.Key, t);
                    }
                }
            }
        }
    }

    class Signaler
    {
        private int _setupDirection;
        private OHLCV _lastBar;
        private RsiStream Stream { get; }
        private IntradayAgent _agent;

        public Signaler(RsiStream stream, IntradayAgent agent)
        {
            Stream = stream;
            _agent = agent;
        }

        public (int, double) UpdateTarget()
        {
            OHLCV? curBar = Stream.CloseBar();

            (int, double) retVal = (0, 0);
            // The CloseBar result is not checked; RSI readiness alone decides whether a signal is
            // produced.
            if (Stream.IsRSIReady)
            {
                double rsi = (Stream.RSI);
                if (rsi > 50.0)
                {
                    // Example: Parameter 30 gives a short threshold of 70; a positive ret is added
                    // to the last close, otherwise the last close itself is the entry.
                    double targetVal = 100.0 - _agent.Parameter;
                    double ret = Stream.CalcReturnToX(targetVal, 1);
                    double cur = Stream.Stream.Closes.getLastT();
                    if (ret > 0.0)
                    {
                        cur += ret;
                    }
                    retVal = (-1, cur);
                }
                else if (rsi < 50.0)
                {
                    // The long side uses Parameter itself as the threshold, e.g. 30, and only a
                    // negative ret lowers the entry below the last close.
                    double targetVal = _agent.Parameter;
                    double ret = Stream.CalcReturnToX(targetVal, -1);
                    double cur = Stream.Stream.Closes.getLastT();
                    if (ret < 0.0)
                    {
                        cur += ret;
                    }
                    retVal = (1, cur);
                }
            }

            return retVal;
        }
    }
}
