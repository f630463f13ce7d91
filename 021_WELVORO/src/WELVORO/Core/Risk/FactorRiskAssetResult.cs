/*
 * Immutable per-asset result record holding identity, weight, intercept, string-keyed exposures,
 * volatilities, optional fit statistics, contribution, provenance and sector, all set through
 * init-only properties.
 */
using System.Collections.Generic;

namespace WELVORO.Core.Risk;

public sealed record FactorRiskAssetResult
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    public double Weight { get; init; }
    public double Intercept { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so an unset record yields no entries rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, double> Exposures { get; init; } = new Dictionary<string, double>();
    public double DailyVolatility { get; init; }
    public double SpecificDailyVolatility { get; init; }
    /// <summary>
    /// Nullable, unlike the other numbers, so these four can be absent instead of defaulting to
    /// zero.
    /// </summary>
    public double? WeightedRSquared { get; init; }
    public double? AdjustedRSquared { get; init; }
    public double? ActiveFraction { get; init; }
    public double? ActiveDailyVolatility { get; init; }
    public FactorRiskContribution Contribution { get; init; }
    public FactorRiskProvenance Provenance { get; init; }
    public FactorRiskSectorClassification Sector { get; init; }
}
