namespace WELVORO.Core.Models;

/// <summary>
/// Represents an OHLCV bar (candlestick) for a symbol.
/// </summary>
public sealed class Bar
{
    /// <summary>Gets the instrument symbol.</summary>
    public Symbol Symbol { get; }

    /// <summary>Gets the bar datetime (opening time).</summary>
    public DateTime Timestamp { get; }

    /// <summary>Gets the bar timeframe.</summary>
    public Timeframe Timeframe { get; }

    /// <summary>Gets the opening price.</summary>
    public decimal Open { get; }

    /// <summary>Gets the highest price.</summary>
    public decimal High { get; }

    /// <summary>Gets the lowest price.</summary>
    public decimal Low { get; }

    /// <summary>Gets the closing price.</summary>
    public decimal Close { get; }

    /// <summary>Gets the total traded volume.</summary>
    public long Volume { get; }

    /// <summary>
    /// Gets the decimal scale of <see cref="Volume"/>. A value of 1 means whole units.
    /// </summary>
    public long VolumeScale { get; }

    /// <summary>Gets the kind of value represented by <see cref="Volume"/>.</summary>
    public BarVolumeKind VolumeKind { get; init; } = BarVolumeKind.Unknown;

    /// <summary>Gets the volume expressed as a decimal quantity.</summary>
    public decimal QuantityVolume => (decimal)Volume / VolumeScale;

    /// <summary>Gets the number of source ticks represented by this bar.</summary>
    public long SourceTickCount { get; }

    /// <summary>Gets the source-provided volume-weighted average price, when available.</summary>
    public decimal? VolumeWeightedAveragePrice { get; }

    /// <summary>Gets source bid/ask OHLC sidecar data, when available.</summary>
    public BarBidAsk? SourceBidAsk { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Bar"/> class.
    /// </summary>
    /// <param name="symbol">The instrument symbol.</param>
    /// <param name="timestamp">The bar datetime.</param>
    /// <param name="open">The opening price.</param>
    /// <param name="high">The highest price.</param>
    /// <param name="low">The lowest price.</param>
    /// <param name="close">The closing price.</param>
    /// <param name="volume">The total traded volume.</param>
    /// <param name="timeframe">The bar timeframe; defaults to <see cref="Core.Models.Timeframe.Minute"/>.</param>
    /// <param name="sourceTickCount">The number of source ticks represented by this bar.</param>
    /// <param name="volumeWeightedAveragePrice">Source-provided volume-weighted average price.</param>
    /// <param name="sourceBidAsk">Source bid/ask OHLC sidecar data.</param>
    public Bar(
        Symbol symbol,
        DateTime timestamp,
        decimal open,
        decimal high,
        decimal low,
        decimal close,
        long volume,
        Timeframe? timeframe,
        long sourceTickCount,
        decimal? volumeWeightedAveragePrice,
        BarBidAsk? sourceBidAsk)
        : this(
            symbol,
            timestamp,
            open,
            high,
            low,
            close,
            volume,
            timeframe,
            sourceTickCount,
            volumeWeightedAveragePrice,
            sourceBidAsk,
            1)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Bar"/> class.
    /// </summary>
    /// <param name="symbol">The instrument symbol.</param>
    /// <param name="timestamp">The bar datetime.</param>
    /// <param name="open">The opening price.</param>
    /// <param name="high">The highest price.</param>
    /// <param name="low">The lowest price.</param>
    /// <param name="close">The closing price.</param>
    /// <param name="volume">The fixed-point volume numerator after dividing by <paramref name="volumeScale"/>.</param>
    /// <param name="timeframe">The bar timeframe; defaults to <see cref="Core.Models.Timeframe.Minute"/>.</param>
    /// <param name="sourceTickCount">The number of source ticks represented by this bar.</param>
    /// <param name="volumeWeightedAveragePrice">Source-provided volume-weighted average price.</param>
    /// <param name="sourceBidAsk">Source bid/ask OHLC sidecar data.</param>
    /// <param name="volumeScale">The decimal scale of <paramref name="volume"/>; 1 means whole units.</param>
    [System.Text.Json.Serialization.JsonConstructor]
    public Bar(
        Symbol symbol,
        DateTime timestamp,
        decimal open,
        decimal high,
        decimal low,
        decimal close,
        long volume,
        Timeframe? timeframe = null,
        long sourceTickCount = 0,
        decimal? volumeWeightedAveragePrice = null,
        BarBidAsk? sourceBidAsk = null,
        long volumeScale = 1)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ValidateOhlc(open, high, low, close);

        // Zero volume is allowed, and WideTradeBucket relies on it for its placeholder bar.
        if (volume < 0)
            throw new ArgumentException("Volume cannot be negative.", nameof(volume));
        // QuantityVolume divides by this scale, so zero or negative values are rejected.
        if (volumeScale <= 0)
            throw new ArgumentOutOfRangeException(nameof(volumeScale));
        if (sourceBidAsk.HasValue)
        {
            var bidAsk = sourceBidAsk.Value;
            ValidateOhlc(bidAsk.BidOpen, bidAsk.BidHigh, bidAsk.BidLow, bidAsk.BidClose);
            ValidateOhlc(bidAsk.AskOpen, bidAsk.AskHigh, bidAsk.AskLow, bidAsk.AskClose);

            // Only open and close are compared across sides, so an ask high or low may sit below
            // the bid one.
            if (bidAsk.AskOpen < bidAsk.BidOpen || bidAsk.AskClose < bidAsk.BidClose)
            {
                throw new ArgumentException(
                    "Source ask prices cannot be below bid prices.",
                    nameof(sourceBidAsk));
            }

            // When a bid/ask sidecar is present, the bar's own OHLC must equal the bid OHLC
            // exactly, so such bars carry bid prices. Changing bar prices without the matching
            // sidecar change fails here.
            if (open != bidAsk.BidOpen || high != bidAsk.BidHigh || low != bidAsk.BidLow || close != bidAsk.BidClose)
            {
                throw new ArgumentException(
                    "Bar OHLC must match the source bid OHLC sidecar.",
                    nameof(sourceBidAsk));
            }

            if (bidAsk.BidVolume < 0 || bidAsk.AskVolume < 0)
            {
                throw new ArgumentException(
                    "Source bid/ask volumes cannot be negative.",
                    nameof(sourceBidAsk));
            }
        }

        Symbol = symbol;
        Timestamp = timestamp;
        // A null timeframe becomes one minute, which then drives EndTime.
        Timeframe = timeframe ?? Core.Models.Timeframe.Minute;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        VolumeScale = volumeScale;
        // Object initializers run after this constructor, so a caller setting VolumeKind overrides
        // the kind resolved from the symbol. WithSymbol, Merge, Update and FromTick rely on that.
        VolumeKind = BarVolumeSemantics.ResolveKind(symbol);
        // A negative tick count is clamped to zero instead of rejected.
        SourceTickCount = Math.Max(0, sourceTickCount);
        VolumeWeightedAveragePrice = volumeWeightedAveragePrice;
        SourceBidAsk = sourceBidAsk;
    }

    /// <summary>
    /// high &gt;= open &gt;= low already implies high &gt;= low. Equal values pass, so flat bars
    /// are valid.
    /// </summary>
    private static void ValidateOhlc(decimal open, decimal high, decimal low, decimal close)
    {
        if (high < open)
            throw new ArgumentException("Bar high cannot be below open.", nameof(high));
        if (low > open)
            throw new ArgumentException("Bar low cannot be above open.", nameof(low));
        if (high < close)
            throw new ArgumentException("Bar high cannot be below close.", nameof(high));
        if (low > close)
            throw new ArgumentException("Bar low cannot be above close.", nameof(low));
    }

    private DateTime? _cachedEndTime;
    private volatile bool _isEndTimeCached;

    /// <summary>
    /// Gets the calculated closing time of this bar based on its symbol and timeframe.
    /// For intraday bars, derives the end from the timeframe duration (more accurate than session lookup).
    /// For daily+ bars, uses the session close time (or market day end if no session data).
    /// Cached after first access for performance.
    /// </summary>
    public DateTime EndTime
    {
        get
        {
            // The value is written before the volatile flag, so a reader that sees the flag set
            // also sees the value. Two threads may both compute it, but they read the same
            // get-only fields.
            if (_isEndTimeCached)
                return _cachedEndTime!.Value;

            _cachedEndTime = CalculateEndTime();
            // Must stay after the write above; reversing the two would let a reader unwrap a null
            // value.
            _isEndTimeCached = true;
            return _cachedEndTime.Value;
        }
    }

    private DateTime CalculateEndTime()
    {
        var timeframe = Timeframe;

        // For intraday bars, always derive from the timeframe duration
        if (timeframe.Unit is Timeframe.TimeframeUnit.Second or Timeframe.TimeframeUnit.Minute
            or Timeframe.TimeframeUnit.Hour)
        {
            return timeframe.AddTo(Timestamp);
        }

        if (Symbol?.Market == Market.CTrader)
        {
            // On a date the CTrader calendar reports closed, this falls through to plain timeframe
            // addition.
            if (MarketData.CTraderTradingCalendarRules.IsTradingDateOpen(Timestamp))
                return MarketData.CTraderTradingCalendarRules.GetPeriodEndUtc(Timeframe, Timestamp);
        }
        else if (Symbol?.Market == Market.Massive && Symbol.AssetClass == AssetClass.Equity
            && Timestamp.Kind == DateTimeKind.Utc
            && Timestamp == MarketData.UsEquityCalendarRules.GetNewYorkMidnightUtc(Timestamp))
        {
            // Reached only for UTC stamps already equal to what GetNewYorkMidnightUtc returns for
            // them. The timeframe is added to the UTC date part, and the sum is mapped through the
            // same function.
            return MarketData.UsEquityCalendarRules.GetNewYorkMidnightUtc(Timeframe.AddTo(Timestamp.Date));
        }

        // Otherwise derive the end time directly from the timeframe
        return Timeframe.AddTo(Timestamp);
    }

    /// <summary>Gets a value indicating whether close is greater than open (bullish).</summary>
    public bool IsBullish => Close > Open;

    /// <summary>Gets a value indicating whether close is less than open (bearish).</summary>
    public bool IsBearish => Close < Open;

    /// <summary>Gets the high-low range (High - Low).</summary>
    public decimal Range => High - Low;

    /// <summary>Gets the candle body height (|Close - Open|).</summary>
    public decimal Body => Math.Abs(Close - Open);

    /// <summary>Gets the typical price ((H+L+C)/3).</summary>
    public decimal TypicalPrice => (High + Low + Close) / 3m;

    /// <summary>Gets the VWAP computed from OHLC; one bar's volume weights only its typical price.</summary>
    public decimal VWAP => TypicalPrice;

    /// <summary>Creates a copy of this bar with a different symbol.</summary>
    public Bar WithSymbol(Symbol symbol) =>
        new(
            symbol,
            Timestamp,
            Open,
            High,
            Low,
            Close,
            Volume,
            Timeframe,
            SourceTickCount,
            VolumeWeightedAveragePrice,
            SourceBidAsk,
            VolumeScale) { VolumeKind = VolumeKind };

    /// <summary>
    /// Merges another bar into this one, combining OHLCV data.
    /// Takes the earliest open, latest close, highest high, lowest low, and sums volume.
    /// Both bars must have the same symbol.
    /// </summary>
    /// <param name="other">The bar to merge with this one.</param>
    /// <returns>A new bar representing the combined OHLCV of both bars.</returns>
    public Bar Merge(Bar other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (!Symbol.Equals(other.Symbol))
            throw new ArgumentException("Cannot merge bars with different symbols.", nameof(other));

        var (mergedVolume, mergedScale) = MarketData.MarketDataQuantityEncoding.Add(
            Volume,
            VolumeScale,
            other.Volume,
            other.VolumeScale);

        return MergeCore(other, mergedVolume, mergedScale, null, CombineBidAsk(this, other, mergedScale));
    }

    /// <summary>
    /// Opens come from the earlier bar and closes from the later one; on equal timestamps both come
    /// from other. Tick counts are summed, the timeframe is this bar's, and differing volume kinds
    /// collapse to Unknown.
    /// </summary>
    private Bar MergeCore(
        Bar other,
        long mergedVolume,
        long mergedScale,
        decimal? leftQuantityOverride,
        BarBidAsk? sourceBidAsk,
        DateTime? timestamp = null) =>
        new(
            Symbol,
            timestamp ?? (Timestamp < other.Timestamp ? Timestamp : other.Timestamp),
            Timestamp < other.Timestamp ? Open : other.Open,
            Math.Max(High, other.High),
            Math.Min(Low, other.Low),
            Timestamp > other.Timestamp ? Close : other.Close,
            mergedVolume,
            Timeframe,
            SourceTickCount + other.SourceTickCount,
            ResolveMergedVwap(this, other, leftQuantityOverride),
            sourceBidAsk,
            mergedScale)
        {
            VolumeKind = VolumeKind == other.VolumeKind
                ? VolumeKind
                : BarVolumeKind.Unknown,
        };

    /// <summary>
    /// Updates this bar with a new price tick, adjusting high/low/close and optionally volume.
    /// </summary>
    /// <param name="price">The new price to incorporate.</param>
    /// <param name="additionalVolume">Optional volume to add to the bar.</param>
    /// <returns>A new bar with updated high/low/close/volume.</returns>
    public Bar Update(decimal price, long additionalVolume = 0) =>
        new(
            Symbol,
            Timestamp,
            Open,
            Math.Max(High, price),
            Math.Min(Low, price),
            price,
            Volume + additionalVolume,
            Timeframe,
            SourceTickCount,
            volumeScale: VolumeScale)
        {
            VolumeKind = VolumeKind,
        };

    /// <summary>
    /// Creates a single-tick bar from a market tick.
    /// </summary>
    /// <param name="tick">The tick to convert.</param>
    /// <param name="timeframe">Timeframe label retained with the bar.</param>
    public static Bar FromTick(Tick tick, Timeframe timeframe) =>
        new(
            tick.Symbol,
            tick.Timestamp,
            tick.Price,
            tick.Price,
            tick.Price,
            tick.Price,
            tick.Size,
            timeframe,
            Math.Max(1, tick.SourceTickCount),
            volumeScale: tick.SizeScale)
        {
            VolumeKind = tick.VolumeKind,
        };

    /// <summary>
    /// Returns null only when neither bar has a source VWAP. A side without one is weighted at its
    /// typical price. Example: VWAP 10 on 2 units and typical price 13 on 1 unit give (20 + 13) / 3
    /// = 11.
    /// </summary>
    private static decimal? ResolveMergedVwap(Bar left, Bar right, decimal? leftQuantityOverride)
    {
        if (!left.VolumeWeightedAveragePrice.HasValue && !right.VolumeWeightedAveragePrice.HasValue)
            return null;

        // The override lets WideTradeBucket weight its placeholder bar, whose own volume is 0, by
        // the accumulated quantity.
        var leftQuantity = Math.Max(0m, leftQuantityOverride ?? left.QuantityVolume);
        var rightQuantity = Math.Max(0m, right.QuantityVolume);
        var total = leftQuantity + rightQuantity;
        // With no positive quantity there is nothing to weight, so the left VWAP is returned when
        // present.
        if (total <= 0m)
            return left.VolumeWeightedAveragePrice ?? right.VolumeWeightedAveragePrice;

        var leftAmount = (left.VolumeWeightedAveragePrice ?? left.TypicalPrice) * leftQuantity;
        var rightAmount = (right.VolumeWeightedAveragePrice ?? right.TypicalPrice) * rightQuantity;
        return (leftAmount + rightAmount) / total;
    }

    /// <summary>
    /// Rescales both volumes to the target scale in decimal and requires a whole result. Example:
    /// 15 at scale 10 plus 3 at scale 100, with target 100, gives 150 + 3 = 153. With target 10 the
    /// same inputs give 15.3 and throw. A result beyond long range also throws, from the cast.
    /// </summary>
    private static long CombineVolume(
        long leftVolume,
        long leftScale,
        long rightVolume,
        long rightScale,
        long scale)
    {
        var converted = ((decimal)leftVolume / leftScale * scale) +
                        ((decimal)rightVolume / rightScale * scale);
        if (converted != decimal.Truncate(converted))
            throw new OverflowException("Combined bar volume is not representable at the requested scale.");

        return (long)converted;
    }

    private static BarBidAsk? CombineBidAsk(
        Bar left,
        Bar right,
        long mergedScale)
    {
        // The combined sidecar exists only when both bars have one; otherwise it is dropped.
        var leftBidAsk = left.SourceBidAsk;
        if (!leftBidAsk.HasValue)
            return null;

        var rightBidAsk = right.SourceBidAsk;
        if (!rightBidAsk.HasValue)
            return null;

        // On equal timestamps the right bar supplies both the opens and the closes, as in MergeCore.
        var first = left.Timestamp < right.Timestamp
            ? leftBidAsk.Value
            : rightBidAsk.Value;
        var second = left.Timestamp <= right.Timestamp
            ? rightBidAsk.Value
            : leftBidAsk.Value;

        // Sidecar volumes are rescaled using each owning bar's VolumeScale, so they are taken to
        // share that scale.
        return new BarBidAsk(
            first.BidOpen,
            Math.Max(leftBidAsk.Value.BidHigh, rightBidAsk.Value.BidHigh),
            Math.Min(leftBidAsk.Value.BidLow, rightBidAsk.Value.BidLow),
            second.BidClose,
            CombineVolume(
                leftBidAsk.Value.BidVolume,
                left.VolumeScale,
                rightBidAsk.Value.BidVolume,
                right.VolumeScale,
                mergedScale),
            first.AskOpen,
            Math.Max(leftBidAsk.Value.AskHigh, rightBidAsk.Value.AskHigh),
            Math.Min(leftBidAsk.Value.AskLow, rightBidAsk.Value.AskLow),
            second.AskClose,
            CombineVolume(
                leftBidAsk.Value.AskVolume,
                left.VolumeScale,
                rightBidAsk.Value.AskVolume,
                right.VolumeScale,
                mergedScale));
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] {Symbol}: O:{Open} H:{High} L:{Low} C:{Close} V:{Volume}";

    /// <summary>
    /// Accumulates adjacent bars, deferring exact volume rescaling until the bar is materialized.
    /// </summary>
    public sealed class WideTradeBucket
    {
        private readonly Bar _first;
        private readonly decimal _quantity;
        private readonly long _scale;

        /// <summary>Initializes the bucket with one source bar.</summary>
        public WideTradeBucket(Bar first)
            : this(first, first.QuantityVolume, first.VolumeScale)
        {
        }

        /// <summary>Determines whether two adjacent bars can be accumulated in a bucket.</summary>
        public static bool CanDefer(Bar left, Bar right)
        {
            if (left.SourceBidAsk.HasValue && right.SourceBidAsk.HasValue)
                return false;
            // At least one bar must carry a scale above 1, so two whole-unit bars are refused.
            if (left.VolumeScale <= 1 && right.VolumeScale <= 1)
                return false;
            // Both scales must divide 10^9, the same rule Append enforces on the combined scale.
            if (1_000_000_000L % left.VolumeScale != 0 || 1_000_000_000L % right.VolumeScale != 0)
                return false;

            // The limit applies to the summed quantity in units, not to the scaled numerator.
            // ToBar lowers the scale until the numerator fits.
            return left.QuantityVolume + right.QuantityVolume <= long.MaxValue;
        }

        private WideTradeBucket(Bar fields, decimal quantity, long scale)
        {
            _first = fields;
            _quantity = quantity;
            _scale = scale;
        }

        /// <summary>Appends the next adjacent bar. Quantity addition is commutative.</summary>
        public WideTradeBucket Append(Bar other)
        {
            if (!_first.Symbol.Equals(other.Symbol))
                throw new ArgumentException("Cannot merge bars with different symbols.", nameof(other));
            if (_first.SourceBidAsk.HasValue && other.SourceBidAsk.HasValue)
                throw new ArgumentException("Bars with bid/ask sidecars cannot be accumulated.", nameof(other));

            var scale = Math.Max(_scale, other.VolumeScale);
            // The combined scale is the larger one, so the smaller scale must divide it and it
            // must divide 10^9. Scales 100 and 1000 give 1000, while 4 and 10 are refused because
            // 10 is not a multiple of 4.
            if (1_000_000_000L % scale != 0 || scale % _scale != 0 || scale % other.VolumeScale != 0)
                throw new ArgumentException("Volume scales cannot be combined exactly.", nameof(other));

            // The intermediate bar keeps only the merged prices, tick count and VWAP. Its volume
            // is fixed at 0 with scale 1, and the real total lives in _quantity. The timestamp
            // stays pinned to the first bar's. Passing _quantity as the left override keeps the
            // VWAP weighted by the accumulated quantity rather than by that zero volume. A sidecar
            // on only one side is dropped.
            return new WideTradeBucket(
                _first.MergeCore(other, 0, 1, _quantity, null, _first.Timestamp),
                _quantity + other.QuantityVolume,
                scale);
        }

        /// <summary>Materializes the bar, reducing the volume scale by powers of ten until the aggregate fits.</summary>
        public Bar ToBar()
        {
            var scale = _scale;
            // Drops one factor of ten at a time while the scaled total would exceed long.MaxValue,
            // and stops once the scale is no longer a multiple of ten. Example: quantity 10^16 at
            // scale 1000 gives 10^19, which is too large, so the scale falls to 100 and the volume
            // becomes 10^18.
            while (_quantity > long.MaxValue / (decimal)scale && scale % 10 == 0)
                scale /= 10;

            var converted = _quantity * scale;
            // Shrinking the scale can leave a fraction, such as 0.005 units at scale 100. That
            // throws rather than rounding. If the scale could not shrink far enough, the cast
            // below throws OverflowException instead.
            if (converted != decimal.Truncate(converted))
                throw new OverflowException("Combined bar volume is not representable.");

            return new Bar(
                _first.Symbol,
                _first.Timestamp,
                _first.Open,
                _first.High,
                _first.Low,
                _first.Close,
                (long)converted,
                _first.Timeframe,
                _first.SourceTickCount,
                _first.VolumeWeightedAveragePrice,
                null,
                scale)
            { VolumeKind = _first.VolumeKind };
        }
    }
}
