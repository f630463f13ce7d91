namespace WELVORO.Api.Models;

/// <summary>A holding's history supplied in place of the stored one: the proxy its history is read from.</summary>
public sealed record FactorRiskHoldingHistoryOverride
{
    public FactorRiskProxyDefinition Source { get; init; } = null!;
}
