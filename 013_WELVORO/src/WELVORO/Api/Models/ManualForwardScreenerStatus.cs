namespace WELVORO.Api.Models;

/// <summary>A screener of a manual-forward session: its rows and how many pass its filters.</summary>
public sealed record ManualForwardScreenerStatus
{
    public string ScreenerId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int RowCount { get; init; }
    public int PassingRowCount { get; init; }
}
