using System.Threading;
using WELVORO.Core.Events;
using WELVORO.Core.Models;

namespace WELVORO.Indicators;

/// <summary>
/// Abstract base class for indicators operating on scalar (decimal) values.
/// </summary>
public abstract class IndicatorBase : IIndicator<decimal>, IIndicator
{
    /// <summary>
    /// Applied only at construction as a floor on history capacity. The value is per async flow, so
    /// setting it affects indicators built in that flow and defaults to 0 when unset.
    /// </summary>
    internal static readonly AsyncLocal<int> MinimumHistoryCapacity = new();

    private readonly int _warmUpPeriod;
    private int _historyCapacity;
    private decimal[] _history;
    private int _historyHead;
    private int _historyCount;
    protected int _count;

    private DateTime _currentTimestamp;

    /// <param name="name">Indicator name.</param>
    /// <param name="warmUpPeriod">Number of values required before indicator is ready.</param>
    /// <param name="historyCapacity">Maximum number of past values to retain (default 20).</param>
    protected IndicatorBase(string name, int warmUpPeriod = 0, int historyCapacity = 20)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        _warmUpPeriod = warmUpPeriod;
        // Capacity is at least 1 and at least the ambient minimum. For example, a request of 0
        // with a minimum of 50 gives 50.
        _historyCapacity = Math.Max(Math.Max(1, historyCapacity), MinimumHistoryCapacity.Value);
        _history = new decimal[_historyCapacity];
    }

    /// <summary>
    /// The maximum number of historical values this indicator can retain.
    /// </summary>
    public int HistoryCapacity => _historyCapacity;

    /// <summary>
    /// Capacity only grows. The retained values are copied oldest-first into slots 0..count-1, so
    /// the ring becomes linear with the head right after the newest value.
    /// </summary>
    internal void EnsureHistoryCapacity(int capacity)
    {
        if (capacity <= _historyCapacity)
            return;

        // Offset 0 receives Last(count - 1), the oldest value. For example, a,b,c at capacity 3
        // grown to 5 gives [a,b,c,0,0] with the head at 3.
        var replayed = new decimal[capacity];
        for (var offset = 0; offset < _historyCount; offset++)
            replayed[offset] = Last(_historyCount - 1 - offset);

        _history = replayed;
        _historyCapacity = capacity;
        // Count never exceeds the old capacity, which is smaller than the new one, so this always
        // equals _historyCount.
        _historyHead = _historyCount % capacity;
    }

    /// <summary>
    /// Apply the next scalar value and update the indicator state (subclass hook).
    /// </summary>
    protected abstract void ComputeNextValue(decimal value);

    /// <summary>Indicator name.</summary>
    public string Name { get; }

    /// <summary>Current indicator value.</summary>
    public decimal Current { get; protected set; }

    /// <summary>Whether the indicator has received enough data to produce valid values.</summary>
    public bool IsReady => _count >= _warmUpPeriod;

    /// <summary>
    /// Optional handler for indicator output messages.
    /// </summary>
    public Action<string, AlgoOutputLevel>? OutputHandler { get; set; }

    /// <summary>
    /// Optional callback for user-facing alerts requested by this indicator.
    /// </summary>
    public Action<UserAlertEvent>? AlertHandler { get; set; }

    /// <summary>True when at least one value has been computed from a bar/data point.</summary>
    public virtual bool HasValue => _count > 0;

    /// <summary>Number of values computed since initialization/reset.</summary>
    public int Count => _count;

    /// <summary>
    /// Retrieve the value recorded at the specified index in the circular history buffer.
    /// Index 0 refers to the most recent value, index 1 is the previous, and so on.
    /// </summary>
    /// <param name="index">The index of the value to retrieve (0 = current, 1 = previous).</param>
    /// <returns>The historical value at the specified index.</returns>
    public decimal Last(int index)
    {
        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index), "Index must be non-negative");

        // Out-of-range reads return zero instead of throwing. Values overwritten once the ring is
        // full can no longer be reached.
        if (index >= _historyCount)
            return decimal.Zero;

        // Adding the capacity keeps the operand non-negative. For example, head 0, index 0 and
        // capacity 20 give slot 19.
        var bufferIndex = (_historyHead - 1 - index + _historyCapacity) % _historyCapacity;
        return _history[bufferIndex];
    }

    /// <summary>
    /// Whether a historical value exists at the specified index.
    /// </summary>
    /// <param name="index">The index to check (0 = current, 1 = previous, etc.).</param>
    /// <returns>True if a value exists at that index; otherwise, false.</returns>
    public bool HasLast(int index) => index >= 0 && index < _historyCount;

    /// <summary>
    /// Update indicator state with explicit timestamp.
    /// </summary>
    public virtual void Update(decimal value, DateTime timestamp)
    {
        // Timestamp and count are set before the subclass hook, so Alert timestamps and IsReady
        // see the current bar. History records Current afterwards, so Last(0) is the value just
        // computed.
        _currentTimestamp = timestamp;
        _count++;

        ComputeNextValue(value);
        RecordHistory(Current);
    }

    /// <summary>
    /// Update indicator state with a <see cref="Bar"/> (close price and timestamp).
    /// </summary>
    /// <param name="bar">The bar to update the indicator with.</param>
    public virtual void Update(Bar bar)
    {
        Update(bar.Close, bar.Timestamp);
    }

    /// <summary>
    /// Reset indicator to initial state.
    /// </summary>
    public virtual void Reset()
    {
        // Capacity, including any growth, is kept. Only the contents are cleared.
        _count = 0;
        Current = decimal.Zero;
        _historyHead = 0;
        _historyCount = 0;
        _currentTimestamp = default;
        Array.Clear(_history, 0, _history.Length);
    }

    /// <summary>
    /// Emit an algorithm output message via the <see cref="OutputHandler"/>.
    /// </summary>
    protected void Output(string message, AlgoOutputLevel level = AlgoOutputLevel.Info)
    {
        OutputHandler?.Invoke(message, level);
    }

    protected void Alert(
        string message,
        string? title = null,
        bool includeChart = false,
        int chartBars = 120,
        int replyTtlSeconds = 86400,
        IReadOnlyList<UserAlertActionDefinition>? replyActions = null,
        Symbol? symbol = null,
        Timeframe? timeframe = null,
        string? targetSessionId = null,
        string? targetInstanceKey = null,
        IReadOnlyDictionary<string, string>? context = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("Alert message is required.", nameof(message));

        // Before the first update or after Reset, the alert is stamped with the current UTC time.
        Alert(new UserAlertEvent(_currentTimestamp == default ? DateTime.UtcNow : _currentTimestamp)
        {
            Message = message.Trim(),
            Title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
            IncludeChart = includeChart,
            ChartBars = Math.Clamp(chartBars, 20, 1000),
            ReplyTtlSeconds = Math.Clamp(replyTtlSeconds, 30, 86400),
            ReplyActions = replyActions ?? [],
            Symbol = symbol,
            Timeframe = timeframe,
            TargetSessionId = targetSessionId,
            TargetInstanceKey = targetInstanceKey,
            Context = context ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        });
    }

    protected void Alert(UserAlertEvent alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        AlertHandler?.Invoke(alert);
    }

    /// <summary>
    /// Called outside Update, this adds an entry without advancing Count. Once full, it overwrites
    /// the oldest value.
    /// </summary>
    protected void RecordHistory(decimal value)
    {
        _history[_historyHead] = value;
        _historyHead = (_historyHead + 1) % _historyCapacity;
        if (_historyCount < _historyCapacity)
            _historyCount++;
    }
}
