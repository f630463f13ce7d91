namespace WELVORO.Api.Models;

/// <summary>
/// Fleet risk limits of one account (or of every account), versioned.
/// </summary>
public sealed class FleetRiskLimitsDto
{
    public string? AccountKey { get; init; }
    public bool Enabled { get; init; }
    public decimal? DailyLossLimit { get; init; }
    public decimal? MaxGrossExposureLots { get; init; }
    public decimal? MaxUsedMargin { get; init; }
    public decimal? PerSessionLossLimit { get; init; }
    public int? MaxOpenPositions { get; init; }
    public int? MaxOrdersPerMinute { get; init; }
    public int? FeedSilenceSeconds { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    public long Version { get; init; }
}
