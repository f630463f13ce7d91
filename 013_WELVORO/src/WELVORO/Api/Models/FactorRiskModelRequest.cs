namespace WELVORO.Api.Models;

/// <summary>
/// The factor model a factor-risk analysis is asked to use: a preset, or the factors given here
/// (an empty list takes the preset's).
/// </summary>
public sealed record FactorRiskModelRequest
{
    public string? PresetId { get; init; }

    public List<FactorRiskProxyDefinition>? Factors { get; init; } = [];
}
