namespace WELVORO.Api.Models;

/// <summary>One holding of a user-defined factor-risk benchmark.</summary>
public sealed record FactorRiskCustomBenchmarkHolding;
