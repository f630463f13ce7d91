namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Distinguishes the only three meanings assigned to prior-book-held cTrader clears.
/// </summary>
public enum MarketDepthBookClearReason : byte
{
    /// <summary>An exchange snapshot established an empty bid or ask ladder.</summary>
    VenueEmpty,

    /// <summary>Capture observed a feed fault before later rows could be trusted.</summary>
    FeedFault,

    /// <summary>A bounded recording synchronously published a final empty terminal.</summary>
    RecordingStopped,
}
