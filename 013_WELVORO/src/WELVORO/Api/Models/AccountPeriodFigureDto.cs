namespace WELVORO.Api.Models;

/// <summary>
/// Account figures of one period (day, week, month, year): value at its start, value now, change,
/// cash flows and where each number came from.
/// </summary>
public sealed class AccountPeriodFigureDto
{
    public string Period { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTime? StartUtc { get; init; }
    public string? StartLabel { get; init; }
    public decimal? Change { get; init; }
    public decimal? ChangePercent { get; init; }
    public decimal? ValueAtStart { get; init; }
    public decimal? ValueNow { get; init; }
    public decimal? OpenPnlAtStart { get; init; }
    public string? OpenPnlAtStartSource { get; init; }
    public decimal? OpenPnlChange { get; init; }
    public decimal? BalanceAtStart { get; init; }
    public decimal? CashFlows { get; init; }
    public int CashFlowCount { get; init; }
    public decimal? ClosedNet { get; init; }
    public int ClosedDeals { get; init; }
    public int PositionsAtStart { get; init; }
    public string? Reason { get; init; }
    public string? Source { get; init; }
    public DateTime? SourceTimeUtc { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
}
