namespace WELVORO.Api.Services;

/// <summary>One sort key of a screener view: a column, or a named metric when Kind is Metric.</summary>
public sealed record ScreenerSortKeyRequest
{
    public ScreenerSortKeyKind Kind { get; init; }
    public string? ColumnId { get; init; }
    public string? MetricId { get; init; }
    public string Direction { get; init; } = "desc";
}

public enum ScreenerSortKeyKind
{
    Column,
    Metric
}
