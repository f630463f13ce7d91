/*
 * Selects a price feed type, carrying a brick size that only matters for Renko.
 */
namespace WELVORO.Engine;

public readonly record struct PriceFeedSettings(PriceFeedType FeedType, decimal? RenkoBrickSize)
{
    public static PriceFeedSettings Candlestick => new(PriceFeedType.Candlestick, null);
    public static PriceFeedSettings HeikinAshi => new(PriceFeedType.HeikinAshi, null);
    /// <summary>
    /// Null or non-positive sizes give false, since lifted comparison with null is false.
    /// </summary>
    public bool IsRenko => FeedType is PriceFeedType.Renko && RenkoBrickSize > 0;
    public bool IsHeikinAshi => FeedType is PriceFeedType.HeikinAshi;
}
