namespace WELVORO.Screener.Models;

/// <summary>
/// Canonical fired alert event emitted by the screener alert engine.
/// </summary>
public sealed record ScreenerAlertEvent
{
    /// <summary>
    /// Runtime row identifier.
    /// </summary>
    public required string RowId { get; init; }

    /// <summary>
    /// Identifier of the alert rule that fired.
    /// </summary>
    public required string RuleId { get; init; }

    /// <summary>
    /// Instrument symbol associated with the alert.
    /// </summary>
    public string Symbol { get; init; }

    /// <summary>
    /// Alert severity label.
    /// </summary>
    public string Severity { get; init; } = "Info";

    /// <summary>
    /// Rendered human-readable alert message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Timeframe context for the alert when applicable.
    /// </summary>
    public string Timeframe { get; init; }

    /// <summary>
    /// UTC timestamp when the alert was fired.
    /// </summary>
    public required DateTime FiredAtUtc { get; init; }

    /// <summary>
    /// Output channels requested for this alert emission.
    /// </summary>
    public IReadOnlyList<AlertChannel> Channels { get; init; } = [];
}
