namespace WELVORO.Core.MarketData;

/// <summary>
/// Record equality compares every property, so prints that differ only in a session flag or TradeId
/// are not equal.
/// </summary>
public sealed record TradePrint
{
    public TradePrint() => SizeScale = 1L;

    /// <summary>
    /// Defaults to 1, so QuantitySize equals Size unless a scale is set. A zero scale makes
    /// QuantitySize throw.
    /// </summary>
    public long SizeScale { get; init; } = 1L;
    /// <summary>
    /// Decimal division keeps fractions: Size 2500 with SizeScale 100 gives 25, and Size 5 with
    /// SizeScale 10 gives 0.5. A SizeScale of 0 throws DivideByZeroException when read.
    /// </summary>
    public decimal QuantitySize => Size / (decimal) SizeScale;

    /// <summary>
    /// Identifier of the <see cref="MarketInfo"/> this print belongs to.
    /// </summary>
    public required long SymbolId { get; init; }

    /// <summary>
    /// Time the trade was executed at the venue, as Unix milliseconds UTC.
    /// </summary>
    public required long TimestampUnixMilliseconds { get; init; }

    /// <summary>
    /// Trade price.
    /// </summary>
    public required decimal Price { get; init; }

    /// <summary>
    /// Trade size scaled by <see cref="SizeScale"/>. Use <see cref="QuantitySize"/> for the
    /// unscaled trade quantity.
    /// </summary>
    public required long Size { get; init; }

    /// <summary>
    /// Buy/sell aggressor.
    /// </summary>
    public TradeAggressor Aggressor { get; init; }

    /// <summary>
    /// Source trade identifier, when the source exposes one.
    /// </summary>
    public string? TradeId { get; init; }

    /// <summary>
    /// Cumulative source session volume, when the source exposes a running total rather than
    /// only the latest print size.
    /// </summary>
    public long? SessionVolume { get; init; }

    /// <summary>
    /// Indicates whether this print participates in session high/low calculations.
    /// </summary>
    public bool UpdatesHighLow { get; init; } = true;

    /// <summary>
    /// Indicates whether this print participates in session open/close calculations.
    /// </summary>
    public bool UpdatesOpenClose { get; init; } = true;

    /// <summary>
    /// Indicates whether this print participates in session volume calculations.
    /// </summary>
    public bool UpdatesVolume { get; init; } = true;

    /// <summary>
    /// Indicates the print should update an additional intraday high/low.
    /// </summary>
    public bool AdditionalIntradayHighLow { get; init; }

    /// <summary>
    /// Indicates the print should update an additional intraday open/close.
    /// </summary>
    public bool AdditionalIntradayOpenClose { get; init; }
}
