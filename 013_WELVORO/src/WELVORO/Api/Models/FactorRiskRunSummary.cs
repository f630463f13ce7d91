/*
 * Flat summary of one saved factor-risk run, holding its identifiers, valuation date, reporting
 * NAV, gross notional and a degraded flag.
 */
namespace WELVORO.Api.Models;

public sealed record FactorRiskRunSummary
{
    public string RunId { get; init; } = Localization.Messages.ClY();
    public string? Name { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public string? Model { get; init; }
    public string? SourceKind { get; init; }
    public string? SnapshotId { get; init; }
    /// <summary>
    /// These amounts are double, unlike the decimal figures in the holdings result, so converting
    /// between the two can lose precision.
    /// </summary>
    public double ReportingNav { get; init; }
    public DateOnly ValuationDate { get; init; }
    public int NotionalSource { get; init; }
    public double GrossNotional { get; init; }
    public string? NavBasis { get; init; }
    public bool Degraded { get; init; }
}
