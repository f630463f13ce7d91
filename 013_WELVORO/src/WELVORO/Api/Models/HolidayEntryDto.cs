namespace WELVORO.Api.Models;

/// <summary>A holiday of a trading-hours definition: closed all day, or open with its own "HH:mm" hours.</summary>
public sealed record HolidayEntryDto
{
    public string Date { get; init; } = string.Empty;
    public bool Closed { get; init; } = true;
    public string? OpenHHmm { get; init; }
    public string? CloseHHmm { get; init; }
    public string? Note { get; init; }
}
