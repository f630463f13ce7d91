namespace WELVORO.Core.MarketData;

/// <summary>
/// A single entry at a specific price level, representing an individual order.
/// </summary>
/// <param name="OrderId">The unique identifier of the order.</param>
/// <param name="Size">The remaining quantity of the order.</param>
/// <param name="QueuePriority">Order's position in the queue (0-based, lower = higher priority).</param>
public sealed record MarketByOrderEntry(
    string OrderId,
    long Size,
    int QueuePriority)
{
    /// <summary>
    /// Indicates whether this order belongs to the trading system/algo.
    /// </summary>
    public bool IsOwn { get; init; }
}

/// <summary>
/// Aggregated info for a single price level in a market-by-order book.
/// </summary>
/// <param name="Price">The price of this level.</param>
/// <param name="TotalSize">Total quantity available at this level.</param>
/// <param name="TotalOrders">Number of orders at this level.</param>
/// <param name="Orders">Individual orders at this level in queue order.</param>
public sealed record MarketByOrderLevel(
    decimal Price,
    long TotalSize,
    int TotalOrders,
    IReadOnlyList<MarketByOrderEntry> Orders);

/// <summary>
/// Represents a snapshot of a resting order book at a point in time.
/// This is used for resting order books with order IDs and queue positions where applicable.
/// </summary>
public sealed record MarketByOrderSnapshot
{
    /// <summary>
    /// The symbol this order book represents.
    /// </summary>
    public required long SymbolId { get; init; }

    /// <summary>
    /// Unix millisecond timestamp when this snapshot was captured.
    /// </summary>
    public required long TimestampUnixMilliseconds { get; init; }

    /// <summary>
    /// Bid side levels sorted by price descending (best/highest bid first).
    /// </summary>
    public required IReadOnlyList<MarketByOrderLevel> Bids { get; init; }

    /// <summary>
    /// Ask side levels sorted by price ascending (best/lowest ask first).
    /// </summary>
    public required IReadOnlyList<MarketByOrderLevel> Asks { get; init; }

    /// <summary>
    /// Optional sequence number from the exchange for ordering updates.
    /// </summary>
    public long Sequence { get; init; }
}
