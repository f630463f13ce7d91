/*
 * Turns ticks from two sources, a core tick model and cached tick records, into one immutable
 * value and derives scaled quantities, mid price and spread from its fields. Sizes are stored as
 * integers and divided by SizeScale to give fractional quantities, so both factories copy
 * SizeScale from their source.
 */
using WELVORO.Core.Models;

namespace WELVORO.Engine;

/// <summary>
/// Unified algorithm-facing tick seen by WELVORO.Engine features and algorithm code.
/// In backtests this is an immutable snapshot of the current processed tick and
/// remains safe to retain while the backtester advances to later data.
/// </summary>
public readonly record struct AlgorithmTick(
    Symbol Symbol,
    DateTime Timestamp,
    TickType TickType,
    decimal Price,
    long Size,
    decimal? BidPrice,
    decimal? AskPrice,
    long? BidSize,
    long? AskSize,
    DateTime AggregateEndTimestamp,
    int SourceTickCount)
{
    /// <summary>
    /// Defaults to 1, so directly built ticks report raw sizes; for example, Size 1500 with
    /// SizeScale 1000 gives QuantitySize 1.5, and a zero scale makes the decimal division throw.
    /// </summary>
    public long SizeScale { get; init; } = 1;
    public decimal QuantitySize => Size / (decimal)SizeScale;
    public decimal? QuantityBidSize => BidSize == null ? null : BidSize.Value / (decimal)SizeScale;
    public decimal? QuantityAskSize => AskSize == null ? null : AskSize.Value / (decimal)SizeScale;

    /// <summary>
    /// A quote with both sides averages them, so bid 10.00 and ask 10.02 give 10.01; trades and
    /// one-sided quotes fall back to Price.
    /// </summary>
    public decimal MidPrice => TickType == TickType.Quote
        ? BidPrice != null && AskPrice != null ? (BidPrice.Value + AskPrice.Value) / 2m : Price
        : Price;

    /// <summary>
    /// Trades and one-sided quotes report 0 rather than null.
    /// </summary>
    public decimal Spread => TickType == TickType.Quote && BidPrice != null && AskPrice != null
        ? AskPrice.Value - BidPrice.Value
        : 0m;

    public static AlgorithmTick FromTick(WELVORO.Core.Models.Tick tick) =>
        new AlgorithmTick(
            tick.Symbol,
            tick.Timestamp,
            tick.TickType,
            tick.Price,
            tick.Size,
            tick.BidPrice,
            tick.AskPrice,
            tick.BidSize,
            tick.AskSize,
            tick.AggregateEndTimestamp,
            tick.SourceTickCount)
        {
            SizeScale = tick.SizeScale
        };

    /// <summary>
    /// The symbol comes from the caller, not from the cached record, which is passed by read-only
    /// reference.
    /// </summary>
    public static AlgorithmTick FromCachedTickData(Symbol symbol, in WELVORO.Data.Loading.CachedTickData tick) =>
        new AlgorithmTick(
            symbol,
            tick.Timestamp,
            tick.TickType,
            tick.Price,
            tick.Size,
            tick.BidPrice,
            tick.AskPrice,
            tick.BidSize,
            tick.AskSize,
            tick.AggregateEndTimestamp,
            tick.SourceTickCount)
        {
            SizeScale = tick.SizeScale
        };
}
