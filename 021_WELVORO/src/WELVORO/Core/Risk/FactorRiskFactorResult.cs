/*
 * Immutable per-factor result record holding portfolio exposure, daily volatility, contribution
 * and provenance, with identity strings defaulting to empty.
 */
namespace WELVORO.Core.Risk;

public sealed record FactorRiskFactorResult
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    /// <summary>
    /// Non-nullable, so an unset value reads as zero.
    /// </summary>
    public double PortfolioExposure { get; init; }
    public double DailyVolatility { get; init; }
    public FactorRiskContribution Contribution { get; init; }
    public FactorRiskProvenance Provenance { get; init; }
}
