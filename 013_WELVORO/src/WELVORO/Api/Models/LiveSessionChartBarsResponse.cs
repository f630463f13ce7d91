namespace WELVORO.Api.Models;

/// <summary>A page of a live session's chart bars, and whether older bars remain.</summary>
public sealed class LiveSessionChartBarsResponse
{
    public List<BarDto> Bars { get; init; } = [];
    public bool HasMoreBefore { get; init; }
    public int TotalCount { get; init; }
}
