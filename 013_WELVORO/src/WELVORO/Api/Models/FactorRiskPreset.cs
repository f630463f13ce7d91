namespace WELVORO.Api.Models;

/// <summary>A named factor-model setup offered to factor-risk analyses.</summary>
public sealed record FactorRiskPreset;
