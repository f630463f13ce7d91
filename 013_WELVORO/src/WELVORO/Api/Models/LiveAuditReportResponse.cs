namespace WELVORO.Api.Models;

/// <summary>A strategy run's audit: its event counts, its realized P&amp;L as the events sum it and the lineage checks.</summary>
public sealed class LiveAuditReportResponse
{
    public string StrategyRunId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? Status { get; init; }
    public int EventCount { get; init; }
    public int RejectedOrders { get; init; }
    public int BrokerErrors { get; init; }
    public decimal EventRealizedPnl { get; init; }
    public decimal RecordedRealizedPnl { get; init; }
    public IReadOnlyList<LiveAuditCheck> Checks { get; init; } = [];
    public bool Passed => Checks.All(check => check.Passed);
}

/// <summary>One audit check of a strategy run and, when it fails, what broke it.</summary>
public sealed record LiveAuditCheck(string Name, bool Passed, string? Detail);
