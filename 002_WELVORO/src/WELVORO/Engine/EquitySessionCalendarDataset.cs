namespace WELVORO.Engine;

/// <summary>
/// Snapshot of exchange trading sessions together with its source and coverage dates.
/// </summary>
public sealed record EquitySessionCalendarDataset
{
    public string Source { get; init; } = string.Empty;
    public string SourceUrl { get; init; } = string.Empty;
    public DateOnly CoverageStart { get; init; }
    public DateOnly CoverageEnd { get; init; }
    /// <summary>
    /// Defaults to an empty list, and the list itself stays mutable after initialization.
    /// </summary>
    public List<EquityTradingSession> Sessions { get; init; } = new();
}
