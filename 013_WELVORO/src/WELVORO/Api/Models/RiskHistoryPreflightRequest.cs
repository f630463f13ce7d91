namespace WELVORO.Api.Models;

/// <summary>The proxies whose daily history a preflight checks, over a date range (a year to today when unset).</summary>
public sealed record RiskHistoryPreflightRequest
{
    public List<FactorRiskProxyDefinition>? Proxies { get; init; }

    public DateOnly? StartDate { get; init; }

    public DateOnly? EndDate { get; init; }
}
