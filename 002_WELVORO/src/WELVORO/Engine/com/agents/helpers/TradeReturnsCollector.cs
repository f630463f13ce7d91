/*
 * Keeps rolling statistics over time windows of trade prints that an AMAgentEventsHandler raises.
 * TimestampPriceQueue and TimestampVwapQueue hold timestamped entries in arrival order and update
 * a running mean and variance, or a volume-weighted average price, as entries are added or dropped
 * from the front, so no statistic rescans the queue. TradeReturnsCollector stores the latest trade
 * price for one instrument and, on each Enqueue call, adds the change since the previous call.
 * VWapCrossoverCollector feeds every trade into a short and a long VWAP window and samples their
 * difference on EnqueueDiff. Both drop entries older than their window, and UpdateTimestamps
 * shifts all stored timestamps by one amount.
 */
using welvoro.collections.time;
using welvoro.model.api.com.agent;
using welvoro.model.api.com.events;
using welvoro.model.api.com.financial.securities;
using welvoro.model.api.com.financial.marketdata;

namespace welvoro.engine.com.agents.helpers;

/// <summary>
/// Key and Value can be reassigned after creation, and because this is a class the queues hold
/// references, so UpdateTimestamps changes the stored timestamps in place.
/// </summary>
public class MutableKvPair<TKey, TValue>
{
    public TKey Key { get; set; }
    public TValue Value { get; set; }

    public MutableKvPair(TKey key, TValue value)
    {
        Key = key;
        Value = value;
    }
}

public class TimestampPriceQueue
{
    public Queue<MutableKvPair<long, double>> _queue;
    public double Mean;
    private double _sum = 0;
    private double _sumOfSquares = 0;
    private double _variance = 0;

    public TimestampPriceQueue()
    {
        _queue = new Queue<MutableKvPair<long, double>>();
    }

    public void Add(long timestamp, double price)
    {
        // Mean times the count taken before the enqueue recovers the previous total of the values.
        double currentSum = Mean * _queue.Count;

        _queue.Enqueue(new MutableKvPair<long, double>(timestamp, price));
        int newCount = _queue.Count;

        if (!double.IsFinite(Mean)) { Mean = 0; }
        if (!double.IsFinite(_sum)) { _sum = 0; }
        if (!double.IsFinite(_sumOfSquares)) { _sumOfSquares = 0; }
        if (!double.IsFinite(_variance)) { _variance = 0; }

        // Sums
        _sum += price;
        _sumOfSquares += price * price;

        // Update mean
        Mean = (currentSum + price) / newCount;

        // Update variance
        _variance = (_sumOfSquares - 2 * Mean * _sum + Mean * Mean * newCount) / (newCount - 1);
    }

    public MutableKvPair<long, double> Dequeue()
    {
        double currentSum = Mean * _queue.Count;

        // Dequeue
        MutableKvPair<long, double> timestampPrice = _queue.Dequeue();
        // Count is read after the dequeue, so newCount is the number left and the mean divides by
        // it.
        int newCount = _queue.Count;
        double price = timestampPrice.Value;

        // Sums
        _sum -= price;
        _sumOfSquares -= price * price;

        // Update mean
        Mean = (currentSum - price) / newCount;

        // Update variance
        _variance = (_sumOfSquares - 2 * Mean * _sum + Mean * Mean * newCount) / (newCount - 1);

        return timestampPrice;
    }

    public MutableKvPair<long, double> Peek {
        get {
            return _queue.Peek();
        }
    }

    public int Count {
        get {
            return _queue.Count;
        }
    }

    public double stDev {
        get {
            return Math.Sqrt(_variance);
        }
    }

    public void UpdateTimestamps(long timeDelta)
    {
        foreach (MutableKvPair<long, double> entry in _queue)
        {
            entry.Key += timeDelta;
        }
    }
}

/// <summary>
/// VWap is the sum of Size * Price over the sum of Size; 100 at 10 then 300 at 12 gives (1000 +
/// 3600) / 400 = 11.5, and dequeuing the first trade leaves 3600 / 300 = 12.
/// </summary>
public class TimestampVwapQueue
{
    public Queue<MutableKvPair<long, AMTimeAndSales>> _queue;

    public double VWap { get; private set; }
    public double Volume { get; private set; }

    public MutableKvPair<long, AMTimeAndSales> Peek => _queue.Peek();

    public int Count => _queue.Count;

    public TimestampVwapQueue()
    {
        _queue = new Queue<MutableKvPair<long, AMTimeAndSales>>();
    }

    public void Add(long timestamp, AMTimeAndSales timeAndSales)
    {
        _queue.Enqueue(new MutableKvPair<long, AMTimeAndSales>(timestamp, timeAndSales));

        double price = timeAndSales.Price;
        double vwapDouble = VWap;
        // When Volume has fallen to zero VWap is 0/0, so it is treated as 0 and the next trade
        // alone sets the new VWap.
        if (!double.IsFinite(vwapDouble)) { vwapDouble = 0; }
        double volumeDouble = Volume;

        double newVWapNumerator = vwapDouble * volumeDouble + timeAndSales.Size * price;
        Volume += timeAndSales.Size;
        VWap = newVWapNumerator / Volume;
    }

    public MutableKvPair<long, AMTimeAndSales> Dequeue()
    {
        MutableKvPair<long, AMTimeAndSales> timestampPrice = _queue.Dequeue();

        double newVWapNumerator = VWap * Volume - timestampPrice.Value.Size * timestampPrice.Value.Price;
        Volume -= timestampPrice.Value.Size;
        VWap = newVWapNumerator / Volume;

        return timestampPrice;
    }

    public void UpdateTimestamps(long timeDelta)
    {
        foreach (MutableKvPair<long, AMTimeAndSales> entry in _queue)
        {
            entry.Key += timeDelta;
        }
    }
}

public class TradeReturnsCollector
{
    private bool _firstPrice = true;
    private double _lastPrice;

    private TimestampPriceQueue _priceQueue = new TimestampPriceQueue();
    private AMAgentEventsHandler _handler;
    private IInstrument _instrument;
    private long _windowLength;
    private long _instrumentCloseTimestamp;

    private double _currentPrice;

    public TradeReturnsCollector(AMAgentEventsHandler handler, IInstrument instrument, long windowLength)
    {
        _instrument = instrument;
        _handler = handler;
        _windowLength = windowLength;
        _handler.OnTimeAndSales += EnqueuePriceOnTimeAndSales;
    }

    /// <summary>
    /// The first call only records the price; each later call stores the change since the previous
    /// call, so prices 10, 10.5 and 10.2 store 0.5 and -0.3, for a Mean of 0.1.
    /// </summary>
    public void Enqueue(long timestamp)
    {
        if (_firstPrice == false)
        {
            _priceQueue.Add(timestamp, _currentPrice - _lastPrice);
            DequeueTimestamps(timestamp);
        }
        _lastPrice = _currentPrice;
        _firstPrice = false;
    }

    public void EnqueuePriceOnTimeAndSales(object? sender, TimeAndSalesEventArgs e)
    {
        if (e.Instrument.Equals(_instrument))
        {
            // Only the latest price is kept; trades between two Enqueue calls do not add entries.
            _currentPrice = e.TimeAndSales.Price;
        }
    }

    public void DequeueTimestamps(long currentTimestamp)
    {
        // _windowLength is in seconds and converted on each check. When called from Enqueue the
        // loop stops at the entry just added, whose age is zero; with a 60 s window and entries at
        // 0 and 70e9, a current time of 70e9 removes only the first.
        while (currentTimestamp - _priceQueue.Peek.Key > Time.SecToNanosec(_windowLength))
        {
            _priceQueue.Dequeue();
        }
    }

    public void UpdateTimestamps(long delta)
    {
        _priceQueue.UpdateTimestamps(delta);
    }

    public double Mean {
        get {
            return _priceQueue.Mean;
        }
    }

    public double StDev {
        get {
            return _priceQueue.stDev;
        }
    }

    public int Count {
        get {
            return _priceQueue.Count;
        }
    }
}

public class VWapCrossoverCollector
{
    private TimestampVwapQueue _vwapQueueShort = new TimestampVwapQueue();
    private TimestampVwapQueue _vwapQueueLong = new TimestampVwapQueue();
    private AMAgentEventsHandler _handler;
    private IInstrument _instrument;
    private long _vWapWindowLengthShort;
    private long _vWapWindowLengthLong;
    private long _diffWindowLength;

    private welvoro.collections.buffers.DoubleStream _vwapDiffStream;

    public VWapCrossoverCollector(AMAgentEventsHandler handler, IInstrument instrument, long vWapWindowLengthShort, long vWapWindowLengthLong, int diffsToCollect)
    {
        _instrument = instrument;
        _handler = handler;
        _vWapWindowLengthShort = Time.SecToNanosec(vWapWindowLengthShort);
        _vWapWindowLengthLong = Time.SecToNanosec(vWapWindowLengthLong);
        _vwapDiffStream = new welvoro.collections.buffers.DoubleStream(diffsToCollect);
        _handler.OnTimeAndSales += EnqueuePriceOnTimeAndSales;
    }

    /// <summary>
    /// Trimming first makes both VWaps cover their windows as of timestamp. Before any trade both
    /// VWaps are 0, so a difference of 0 is stored; a NaN from an emptied queue is skipped.
    /// </summary>
    public void EnqueueDiff(long timestamp)
    {
        DequeueTimestamps(timestamp);
        double vwapDiffNow = VwapDiff;

        if (double.IsFinite(vwapDiffNow))
        {
            _vwapDiffStream.Add(vwapDiffNow);
        }
    }

    private void EnqueuePriceOnTimeAndSales(object? sender, TimeAndSalesEventArgs e)
    {
        if (e.Instrument.Equals(_instrument))
        {
            _vwapQueueShort.Add(e.Timestamp, e.TimeAndSales);
            _vwapQueueLong.Add(e.Timestamp, e.TimeAndSales);
            // Both queues take every trade for the instrument, so the long window always contains
            // the short one's trades.
            DequeueTimestamps(e.Timestamp);
        }
    }

    public void DequeueTimestamps(long currentTimestamp)
    {
        // The Count checks let this run on empty queues, unlike the loop in TradeReturnsCollector.
        while (_vwapQueueShort.Count > 0 && currentTimestamp - _vwapQueueShort.Peek.Key > _vWapWindowLengthShort)
        {
            _vwapQueueShort.Dequeue();
        }

        while (_vwapQueueLong.Count > 0 && currentTimestamp - _vwapQueueLong.Peek.Key > _vWapWindowLengthLong)
        {
            _vwapQueueLong.Dequeue();
        }
    }

    public void UpdateTimestamps(long delta)
    {
        _vwapQueueShort.UpdateTimestamps(delta);
        _vwapQueueLong.UpdateTimestamps(delta);
    }

    public double VwapDiff
    {
        get
        {
            return _vwapQueueShort.VWap - _vwapQueueLong.VWap;
        }
    }

    public double VwapDiffZscore
    {
        get
        {
            // The current difference is divided by the value getStdDevMeanless returns for the
            // stored differences.
            return VwapDiff / _vwapDiffStream.getStdDevMeanless();
        }
    }

    public bool AreDiffsWarmed
    {
        get
        {
            // Reports whether the stream has filled the diffsToCollect slots set in the
            // constructor.
            return _vwapDiffStream.isFull() ;
        }
    }
}
