namespace WELVORO.Api.Models;

/// <summary>A named factor set that a model request may name by its id.</summary>
public sealed record FactorRiskPreset
{
    public string Id { get; init; } = "";

    public IReadOnlyList<FactorRiskProxyDefinition> Factors { get; init; } = Array.Empty<FactorRiskProxyDefinition>();
}
