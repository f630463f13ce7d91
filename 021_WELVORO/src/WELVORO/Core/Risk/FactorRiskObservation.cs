/*
 * Two immutable records with no logic: a return for a date with an optional previous date, and the
 * provenance of the data behind it.
 */
namespace WELVORO.Core.Risk;

/// <summary>
/// Return observation for a factor over a date interval.
/// </summary>
public sealed record FactorRiskObservation(DateOnly Date, double Return, DateOnly? PreviousDate = null);

public sealed record FactorRiskProvenance
{
    public string Source { get; init; } = string.Empty;
    public string SourceId { get; init; } = string.Empty;
    public string DataVersion { get; init; } = string.Empty;
    public string ReturnBasis { get; init; } = string.Empty;
    public string RightsBasis { get; init; } = string.Empty;
    /// <summary>
    /// Null means no retrieval time was set, while the string fields above default to empty rather
    /// than null.
    /// </summary>
    public DateTimeOffset? RetrievedAtUtc { get; init; }
}
