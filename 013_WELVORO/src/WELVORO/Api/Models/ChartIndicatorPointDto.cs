namespace WELVORO.Api.Models;

/// <summary>
/// One value of a chart indicator series at a bar's time.
/// </summary>
public sealed record ChartIndicatorPointDto
{
    public DateTime Timestamp { get; init; }

    public decimal Value { get; init; }
}
