namespace WELVORO.Api.Models;

/// <summary>A user override of an instrument's roll settings; null fields are left as they are.</summary>
public sealed record InstrumentOverrideRequest
{
    public string? RollRule { get; init; }
    public int? RollDaysBeforeExpiry { get; init; }
    public string? ContinuousAdjustment { get; init; }
}
