namespace WELVORO.Core.MarketData;

/// <summary>
/// Liquidity at one side and price level of a market-depth stream.
/// </summary>
/// <param name="Price">The level's price.</param>
/// <param name="Size">The size at this level, scaled by the owning snapshot's positive quantity scale.</param>
/// <param name="OrderCount">Number of orders at this level when supplied by the provider.</param>
public sealed record DepthLevel(decimal Price, long Size, int? OrderCount = null);

/// <summary>
/// A normalized market-depth snapshot for one symbol.
/// </summary>
public sealed record DepthSnapshot
{
    /// <summary>The positive scale applied to every level size. Defaults to whole units.</summary>
    public long SizeScale { get; init; } = 1;
    /// <summary>Host-side unique identifier of the normalized symbol or ticker.</summary>
    public required long SymbolId { get; init; }
    /// <summary>Unix milliseconds for this event at the producer's clock.</summary>
    public required long TimestampUnixMilliseconds { get; init; }
    /// <summary>Bid levels in descending price order.</summary>
    public required IReadOnlyList<DepthLevel> Bids { get; init; }
    /// <summary>Ask levels in ascending price order.</summary>
    public required IReadOnlyList<DepthLevel> Asks { get; init; }
    /// <summary>Ordering token for interleaved multi-symbol streams; zero is absent, and higher
    ///  values arrived later when supplied.</summary>
    public long Sequence { get; init; }
    /// <summary>True when neither side has any level.</summary>
    public bool IsEmpty => Bids.Count is 0 && Asks.Count is 0;
    /// <summary>True when the producer supplied order counts for the levels.</summary>
    public bool HasOrderCounts { get; init; }
}
