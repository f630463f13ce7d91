namespace WELVORO.Api.Models;

/// <summary>A chart indicator that could not be built for an instrument, and why.</summary>
public sealed class UnavailableChartIndicatorDto
{
    public string? InstrumentId { get; init; }
    public string IndicatorId { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}
