namespace WELVORO.Screener.Models;

/// <summary>
/// Sort directive applied by the screener's scan loop before each snapshot
/// is published (record). Persisted on the screener tile; survives restart.
/// </summary>
public sealed record ScreenerSortSpec
{
    /// <summary>Sortable column id; empty = sort disabled.</summary>
    public string? ColumnId { get; init; }

    /// <summary>
    /// Direction for ColumnId. When not set it takes the enum's zero value, since no default is
    /// given here.
    /// </summary>
    public ScreenerSortDirection Direction { get; init; }

    /// <summary>True = scan loop re-sorts every iteration.</summary>
    public bool AutoSort { get; init; }

    /// <summary>Min spacing between consecutive auto-sorts.</summary>
    public int AutoSortIntervalMs { get; init; } = 1000;
}
