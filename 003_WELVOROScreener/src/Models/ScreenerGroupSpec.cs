namespace WELVORO.Screener.Models;

/// <summary>Per-group header metadata: the (Title, Collapsed, Order, ShowAggregate) tuple used to paint group headers.</summary>
public sealed record ScreenerGroupSpec
{
    public required string GroupId { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Collapsed and Order default to false and zero when left unset at creation.
    /// </summary>
    public bool Collapsed { get; init; }
    public int Order { get; init; }

    /// <summary>When true, a synthetic aggregate row is shown for this group. Default false (no aggregate row).</summary>
    public bool ShowAggregate { get; init; }
}
