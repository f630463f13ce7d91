namespace WELVORO.Api.Models;

/// <summary>One alert slot of a screener session: the rule and the last alert it fired, if any.</summary>
public sealed record ScreenerAlertWsMessage
{
    public string Type { get; init; } = "screener_alert";
    public required string ScreenerId { get; init; }
    public required string RuleId { get; init; }
    public string? RowId { get; init; }
    public string? Symbol { get; init; }
    public string? Severity { get; init; }
    public string? Message { get; init; }
    public DateTime? FiredAtUtc { get; init; }
}
