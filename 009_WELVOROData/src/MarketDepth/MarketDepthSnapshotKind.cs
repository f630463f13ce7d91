namespace WELVORO.Data.MarketDepth;

/// <summary>Explicit semantic reason for a retained complete order-book image.</summary>
public enum MarketDepthSnapshotKind : byte
{
    /// <summary>The first and required complete image after subscription or after sequence uncertainty.</summary>
    Resync = 0,

    /// <summary>An additional quote-moment image retained for bounded-start reconstruction.</summary>
    Periodic = 1,

    /// <summary>A captured UTC calendar-day boundary image in the canonical session timezone.</summary>
    Rollover = 2,
}
