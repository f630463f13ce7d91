namespace WELVORO.Data.MarketDepth;

/// <summary>
/// Distinguishes the three meanings assigned to prior-book-held cTrader clears; None marks a
/// clear the writer makes itself when the book's sequence restarts.
/// </summary>
public enum MarketDepthBookClearReason : byte
{
    /// <summary>An exchange snapshot established an empty bid or ask ladder.</summary>
    VenueEmpty,

    /// <summary>Capture observed a feed fault before later rows could be trusted.</summary>
    FeedFault,

    /// <summary>A bounded recording synchronously published a final empty terminal.</summary>
    RecordingStopped,

    /// <summary>The writer reset its own book; no venue clear took place.</summary>
    None,
}
