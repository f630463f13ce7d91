namespace WELVORO.Api.Models;

/// <summary>One holding of a user-defined factor-risk benchmark.</summary>
public sealed record FactorRiskCustomBenchmarkHolding
{
    /// <summary>A raw asset id; one row with it puts the whole benchmark in raw asset mode.</summary>
    public string? AssetId { get; init; }
    public string? Symbol { get; init; }
    /// <summary>The CUSIP of the security, optional.</summary>
    public string? Identifier { get; init; }
    /// <summary>The weight as a fraction of the benchmark, from 0 to 1.</summary>
    public double Weight { get; init; }
}
