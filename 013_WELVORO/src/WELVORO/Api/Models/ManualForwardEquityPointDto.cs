namespace WELVORO.Api.Models;

/// <summary>One point of a manual-forward equity curve.</summary>
public sealed record ManualForwardEquityPointDto
{
    public DateTime TimestampUtc { get; init; }
    public decimal Equity { get; init; }
}
