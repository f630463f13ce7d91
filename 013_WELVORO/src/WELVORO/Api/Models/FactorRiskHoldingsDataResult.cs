/*
 * Immutable record that carries the account data, traded positions, data coverage, currency series
 * and NAV figures gathered for a factor-risk calculation, along with diagnostic messages collected
 * during retrieval. Each list defaults to an empty array, so a result built without them holds
 * empty lists rather than null.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// Raw traded positions, account NAV and cash needed by the factor-risk engine.
/// </summary>
public sealed record FactorRiskHoldingsDataResult
{
    public string ReportingCurrency { get; init; } = Localization.Messages.DxV();
    public IReadOnlyList<FactorRiskAccountData> Accounts { get; init; } =
        Array.Empty<FactorRiskAccountData>();
    public IReadOnlyList<FactorRiskHoldingData> Positions { get; init; } =
        Array.Empty<FactorRiskHoldingData>();
    public IReadOnlyList<FactorRiskDataCoverage> Coverage { get; init; } =
        Array.Empty<FactorRiskDataCoverage>();
    public IReadOnlyList<FactorRiskDataSeries> CurrencySeries { get; init; } =
        Array.Empty<FactorRiskDataSeries>();
    /// <summary>
    /// Nav, GrossNotional and VerifiedCash stay null unless set, which keeps a missing figure
    /// distinct from a value of zero.
    /// </summary>
    public decimal? Nav { get; init; }
    public string NavBasis { get; init; } = Localization.Messages.DxV();
    public decimal? GrossNotional { get; init; }
    public decimal? VerifiedCash { get; init; }
    /// <summary>
    /// This has no default, so an unset value is DateTime.MinValue with unspecified kind.
    /// </summary>
    public DateTime RetrievedAtUtc { get; init; }
    public IReadOnlyList<string> Diagnostics { get; init; } =
        Array.Empty<string>();
}
