namespace WELVORO.Api.Models;

/// <summary>One point of a backtest's equity curve.</summary>
public sealed class EquityPointDto
{
    public DateTime Timestamp { get; init; }
    public decimal Equity { get; init; }
    public decimal Cash { get; init; }
    public decimal UnrealizedProfit { get; init; }
}
