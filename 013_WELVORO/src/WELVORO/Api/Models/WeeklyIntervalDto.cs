namespace WELVORO.Api.Models;

/// <summary>One weekly trading interval of a trading-hours definition: a day (0 = Sunday) and "HH:mm" open and close.</summary>
public sealed record WeeklyIntervalDto
{
    public int DayOfWeek { get; init; }
    public string OpenHHmm { get; init; } = "00:00";
    public string CloseHHmm { get; init; } = "24:00";
}
