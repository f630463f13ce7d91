namespace WELVORO.Data.MarketDepth;

/// <summary>Rows supported by versions 1.1 and later market-depth capture files.</summary>
public enum MarketDepthRecordKind : byte
{
    /// <summary>A complete ladder image.</summary>
    Snapshot = 1,

    /// <summary>Incremental level updates.</summary>
    Changes = 2,

    /// <summary>An explicit source-declared book discontinuity.</summary>
    BookClear = 3,

    /// <summary>A separately versioned capture-side trade record.</summary>
    Trade = 4,
}
