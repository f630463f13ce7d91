namespace WELVORO.CTrader.Writers;

/// <summary>
/// Represents one aligned bid/ask bar for a single timestamp.
/// </summary>
public readonly record struct QuoteBar(
    DateTime Timestamp,
    decimal BidOpen,
    decimal BidHigh,
    decimal BidLow,
    decimal BidClose,
    long BidVolume,
    decimal AskOpen,
    decimal AskHigh,
    decimal AskLow,
    decimal AskClose,
    long AskVolume);
