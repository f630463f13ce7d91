namespace WELVORO.Api.Models;

/// <summary>One value of an indicator series at a bar's time.</summary>
public sealed record ChartIndicatorPointDto
{
    public DateTime Timestamp { get; init; }
    public decimal Value { get; init; }
    public int DisplayBarIndex { get; init; }
    public int? DisplayOccurrence { get; init; }
}
