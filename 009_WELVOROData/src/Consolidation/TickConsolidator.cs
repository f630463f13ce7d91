using WELVORO.Core.MarketData;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using App.Text;

namespace WELVORO.Data.Consolidation;

/// <summary>
/// Consolidates tick data into bars of a time-based timeframe.
/// </summary>
public sealed class TickConsolidator
{
    private readonly Timeframe _targetTimeframe;
    private readonly BarPeriodAlignment _alignment;
    
    // Active bar state
    private Symbol? _activeSymbol;
    private DateTime _activePeriodStart;
    private decimal _openPrice;
    private decimal _highPrice;
    private decimal _lowPrice;
    private decimal _closePrice;
    private long _accumulatedVolumeLow;
    private long _accumulatedVolumeScale = 1L;
    private BarVolumeKind _activeVolumeKind;
    private long _sourceTickCount;
    private bool _hasData;
    private bool _hasPriceData;
    private bool _hasRangeData;

    private DateTime _nextPeriodStart;
    private DateTime? _cachedPeriodEnd;

    // Volume-only ticks held for a period whose bar has not started yet
    private long _pendingVolume;
    private long _pendingVolumeScale;
    private BarVolumeKind _pendingVolumeKind;
    private long _pendingSourceTickCount;

    /// <summary>
    /// Event fired when a bar is completed.
    /// </summary>
    public event Action<Bar>? BarConsolidated;

    /// <summary>
    /// Creates a tick consolidator for the specified target timeframe.
    /// </summary>
    /// <param name="targetTimeframe">The target bar timeframe (must not be a tick timeframe).</param>
    public TickConsolidator(Timeframe targetTimeframe)
        : this(targetTimeframe, BarPeriodAlignment.Utc)
    {
    }

    /// <summary>
    /// The alignment decides both the period start and the next boundary for every tick.
    /// </summary>
    public TickConsolidator(Timeframe targetTimeframe, BarPeriodAlignment alignment)
    {
        // Tick timeframes have no time period to align to, so they are rejected.
        if (targetTimeframe.IsTick)
            throw new ArgumentException("Target must be a time-based timeframe", nameof(targetTimeframe));

        _targetTimeframe = targetTimeframe;
        _alignment = alignment;
    }

    /// <summary>
    /// Gets the target timeframe for bar consolidation.
    /// Exposed for diagnostics and consolidation state inspection.
    /// </summary>
    public Timeframe TargetTimeframe => _targetTimeframe;

    /// <summary>
    /// Adds a tick's volume without touching prices. Ticks of the active period go to the
    /// active bar; other ticks are held for their period until a bar for it starts.
    /// </summary>
    public void UpdateVolumeOnly(in CachedTickData tick)
    {
        var periodStart = CalculatePeriodStart(tick.Timestamp);

        if (_hasData && _activePeriodStart == periodStart)
        {
            // The volume kind is merged here just as it is for trade updates.
            AccumulateVolume(tick.Size, tick.SizeScale, tick.VolumeKind);
            _sourceTickCount += tick.SourceTickCount;
            return;
        }

        // This field holds the period start that the held volume belongs to. Volume for only one
        // period is held at a time, so a tick for a different period drops whatever was held
        // before.
        if (_cachedPeriodEnd != periodStart)
        {
            _cachedPeriodEnd = periodStart;
            _pendingVolume = 0L;
            // The held scale starts from the first tick's scale. Later ticks are combined through
            // Add, which may return a different scale.
            _pendingVolumeScale = tick.SizeScale;
            _pendingVolumeKind = tick.VolumeKind;
            _pendingSourceTickCount = 0;
        }

        var volume = MarketDataQuantityEncoding.Add(
            _pendingVolume,
            _pendingVolumeScale,
            tick.Size,
            tick.SizeScale);
        _pendingVolume = volume.Item1;
        _pendingVolumeScale = volume.Item2;
        if (_pendingVolumeKind != tick.VolumeKind)
            _pendingVolumeKind = BarVolumeKind.Unknown;
        _pendingSourceTickCount += tick.SourceTickCount;
    }

    /// <summary>
    /// Updates the active bar with a new tick. Returns the completed bar if a bar boundary was crossed.
    /// </summary>
    /// <param name="symbol">Symbol for the tick.</param>
    /// <param name="timestamp">Tick timestamp.</param>
    /// <param name="price">Tick price.</param>
    /// <param name="size">Tick volume.</param>
    /// <param name="completedBar">The completed bar, or null if no bar was completed.</param>
    /// <returns>True if a bar was completed, false otherwise.</returns>
    public bool Update(Symbol symbol, DateTime timestamp, decimal price, long size, out Bar? completedBar)
    {
        return Update(symbol, timestamp, price, size, 1, out completedBar);
    }

    public bool Update(Symbol symbol, DateTime timestamp, decimal price, long size, long sizeScale, out Bar? completedBar)
    {
        return Update(
            symbol,
            timestamp,
            price,
            size,
            updatesHighLow: true,
            updatesOpenClose: true,
            updatesVolume: true,
            sourceTickCount: 1,
            sizeScale: sizeScale,
            volumeKind: BarVolumeSemantics.ResolveKind(symbol),
            completedBar: out completedBar);
    }

    /// <summary>
    /// Updates the active bar with a trade or quote event. Trade callers should enable every
    /// update flag. Quote callers may set trade OHLCV flags to false to advance bar clocks
    /// without setting trade prices.
    /// Returns the completed bar if a bar boundary was crossed.
    /// </summary>
    public bool Update(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume,
        out Bar? completedBar) =>
        Update(symbol, timestamp, price, size, updatesHighLow, updatesOpenClose, updatesVolume, 1, out completedBar);

    public bool Update(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume,
        long sizeScale,
        out Bar? completedBar)
    {
        return Update(
            symbol,
            timestamp,
            price,
            size,
            updatesHighLow,
            updatesOpenClose,
            updatesVolume,
            1,
            sizeScale,
            BarVolumeSemantics.ResolveKind(symbol),
            out completedBar);
    }

    public bool Update(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume,
        long sizeScale,
        BarVolumeKind volumeKind,
        out Bar? completedBar)
    {
        return Update(
            symbol,
            timestamp,
            price,
            size,
            updatesHighLow,
            updatesOpenClose,
            updatesVolume,
            sourceTickCount: 1,
            sizeScale: sizeScale,
            volumeKind: volumeKind,
            completedBar: out completedBar);
    }

    private bool Update(
        Symbol symbol,
        DateTime timestamp,
        decimal price,
        long size,
        bool updatesHighLow,
        bool updatesOpenClose,
        bool updatesVolume,
        int sourceTickCount,
        long sizeScale,
        BarVolumeKind volumeKind,
        out Bar? completedBar)
    {
        // The scale is checked before the boundary test, so a rejected call leaves the active bar
        // untouched.
        if (sizeScale <= 0)
            throw new ArgumentOutOfRangeException(StringTable.Literal272());

        completedBar = null;
        var periodStart = CalculatePeriodStart(timestamp);

        // Check if tick reaches the next period (bar boundary crossed)
        if (_hasData && periodStart >= _nextPeriodStart)
        {
            // Complete the current bar
            completedBar = CreateAndResetBar();
        }

        // A call with every flag false can still close the active bar, but it never starts a new
        // one. This lets quotes move the bar clock forward.
        if (!updatesHighLow && !updatesOpenClose && !updatesVolume)
            return completedBar != null;

        // Initialize a new bar
        if (!_hasData)
        {
            _activeSymbol = symbol;
            _activePeriodStart = periodStart;
            _accumulatedVolumeLow = 0;
            // The scale and volume kind are set here because ResetState does not clear them.
            _accumulatedVolumeScale = sizeScale;
            _hasRangeData = false;
            _activeVolumeKind = volumeKind;
            _sourceTickCount = 0;
            _hasPriceData = false;
            _hasData = true;
            // The boundary comes from the alignment's period end rather than from adding the
            // timeframe to the start.
            _nextPeriodStart = _alignment.GetPeriodEnd(_targetTimeframe, periodStart);

            // Fold in volume held for this period; drop volume held for an earlier one
            if (_cachedPeriodEnd.HasValue && _cachedPeriodEnd.Value <= periodStart)
            {
                if (_cachedPeriodEnd.Value == periodStart)
                {
                    AccumulateVolume(_pendingVolume, _pendingVolumeScale, _pendingVolumeKind);
                    _sourceTickCount += _pendingSourceTickCount;
                }

                _cachedPeriodEnd = null;
            }
        }

        if (updatesHighLow)
        {
            if (!_hasRangeData)
            {
                _highPrice = price;
                _lowPrice = price;
                _hasRangeData = true;
            }
            else
            {
                if (price > _highPrice) _highPrice = price;
                if (price < _lowPrice) _lowPrice = price;
            }
        }
        if (updatesOpenClose)
        {
            if (!_hasPriceData)
            {
                _openPrice = price;
                // The first open/close price also seeds the range when no high/low update has
                // arrived. This keeps the range covering the open.
                if (!_hasRangeData)
                {
                    _highPrice = price;
                    _lowPrice = price;
                    _hasRangeData = true;
                }

                _hasPriceData = true;
            }

            _closePrice = price;
        }

        // Mixed volume kinds in one bar collapse to None. This happens even when the call adds no
        // volume.
        if (_activeVolumeKind != volumeKind)
            _activeVolumeKind = BarVolumeKind.Unknown;

        if (updatesVolume)
        {
            var volume = MarketDataQuantityEncoding.Add(
                _accumulatedVolumeLow,
                _accumulatedVolumeScale,
                size,
                sizeScale);
            _accumulatedVolumeLow = volume.Item1;
            _accumulatedVolumeScale = volume.Item2;
        }

        // Every call counts as at least one source tick, even if a smaller count is passed.
        _sourceTickCount += Math.Max(1, sourceTickCount);

        return completedBar != null;
    }

    /// <summary>
    /// Flushes the current incomplete bar and notifies subscribers.
    /// </summary>
    public void Flush()
    {
        var bar = FlushBar();
        if (bar != null)
            BarConsolidated?.Invoke(bar);
    }

    /// <summary>
    /// Flushes the current incomplete bar without notifying subscribers.
    /// </summary>
    public Bar? FlushBar()
    {
        // Discard volume held for a period without a bar
        _cachedPeriodEnd = null;
        
        if (!_hasData)
            return null;

        return CreateAndResetBar();
    }

    /// <summary>
    /// Resets the consolidator state.
    /// </summary>
    public void Reset()
    {
        _cachedPeriodEnd = null;
        ResetState();
    }

    /// <summary>
    /// This clears the bar but keeps any held volume. Only Reset and FlushBar drop held volume.
    /// </summary>
    private void ResetState()
    {
        _activeSymbol = null;
        _activePeriodStart = default;
        _openPrice = default;
        _nextPeriodStart = default;
        _hasPriceData = false;
        _hasRangeData = false;
        _closePrice = default;
        _accumulatedVolumeLow = 0;
        _sourceTickCount = 0;
        _hasData = false;
        _highPrice = default;
        _lowPrice = default;
    }

    private Bar? CreateAndResetBar()
    {
        var bar = GetFormingBar();
        ResetState();
        return bar;
    }

    private void AccumulateVolume(long size, long sizeScale, BarVolumeKind volumeKind)
    {
        var volume = MarketDataQuantityEncoding.Add(
            _accumulatedVolumeLow,
            _accumulatedVolumeScale,
            size,
            sizeScale);
        _accumulatedVolumeLow = volume.Item1;
        _accumulatedVolumeScale = volume.Item2;
        if (_activeVolumeKind != volumeKind)
            _activeVolumeKind = BarVolumeKind.Unknown;
    }

    /// <summary>
    /// Returns a snapshot of the bar currently accumulating state.
    /// Returns null if no price has been accumulated yet.
    /// </summary>
    public Bar? GetFormingBar()
    {
        // An open/close update is required. Bars started only by high/low or volume updates
        // produce no snapshot.
        if (!_hasPriceData)
            return null;

        return new Bar(
            _activeSymbol!,
            _activePeriodStart,
            _openPrice,
            _hasRangeData ? _highPrice : (_openPrice > _closePrice ? _openPrice : _closePrice),
            _hasRangeData ? _lowPrice : (_openPrice < _closePrice ? _openPrice : _closePrice),
            _closePrice,
            _accumulatedVolumeLow,
            _targetTimeframe,
            _sourceTickCount,
            null,
            null,
            _accumulatedVolumeScale)
        {
            VolumeKind = _activeVolumeKind
        };
    }

    private DateTime CalculatePeriodStart(DateTime timestamp)
    {
        return _alignment.GetPeriodStart(_targetTimeframe, timestamp);
    }
}
