namespace WELVORO.CTrader.Writers;

/// <summary>
/// Represents one aligned bid/ask tick for a single timestamp.
/// </summary>
public readonly record struct QuoteTick(
    DateTime Timestamp,
    decimal Bid,
    decimal Ask,
    long BidSize,
    long AskSize);
