/*
 * Immutable value record carrying one factor's risk contribution, daily and annualized.
 */
namespace WELVORO.Core.Risk;

/// <summary>
/// VarianceFraction is nullable, so a record may carry no fraction.
/// </summary>
public sealed record FactorRiskContribution(
    string Id,
    string Name,
    string Group,
    double DailyVarianceContribution,
    double DailyVolatilityContribution,
    double AnnualizedVolatilityContribution,
    double? VarianceFraction);
