namespace WELVORO.Api.Models;

/// <summary>One trading day of a generated calendar: its date, "HH:mm" open and close in the market's zone, and whether it closes early.</summary>
public sealed record TradingCalendarAutomatedSessionRecord
{
    public DateOnly Date { get; init; }
    public string OpenTime { get; init; } = string.Empty;
    public string CloseTime { get; init; } = string.Empty;
    public bool IsEarlyClose { get; init; }

    /// <summary>The opening moment, when the generator knows the market's zone; otherwise the default value.</summary>
    public DateTimeOffset SessionOpenUtc { get; init; }

    public DateOnly SessionDate => Date;
}
