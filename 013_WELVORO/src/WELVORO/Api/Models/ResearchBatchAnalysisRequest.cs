namespace WELVORO.Api.Models;

/// <summary>
/// A Research Lab batch summary: the entries to analyse and the column they are sorted by.
/// </summary>
public sealed class ResearchBatchAnalysisRequest
{
    public List<BatchBacktestItemStatus> Entries { get; init; } = new();
    public string? SortColumn { get; init; }
    public bool Ascending { get; init; }
}
