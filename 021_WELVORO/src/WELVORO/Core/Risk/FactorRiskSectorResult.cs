/*
 * Holds one sector's summed figures as an immutable record with init-only properties, compared by
 * value.
 */
namespace WELVORO.Core.Risk;

/// <summary>Risk contributions of the assets of one sector, summed.</summary>
public sealed record FactorRiskSectorResult
{
    /// <summary>
    /// The default is an empty string rather than null.
    /// </summary>
    public string Key { get; init; } = "";
    public double FactorExposure { get; init; }
    public double ResidualContribution { get; init; }
    public double OutOfSampleResidualContribution { get; init; }
    public double StockSpecificContribution { get; init; }
    public double TotalRiskContribution { get; init; }
    public double TotalRiskPercent { get; init; }
}
