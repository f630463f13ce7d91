namespace WELVORO.Api.Models;

/// <summary>
/// Event data describing a single alert notification.
/// </summary>
public sealed record StandaloneAlertEvent
{
    /// <summary>Whether the alert has fired, when known.</summary>
    public bool? IsTriggered { get; init; }

    /// <summary>Parameters of the condition that caused this event.</summary>
    public Dictionary<string, string> ConditionParameters { get; set; } = [];

    /// <summary>Unique identifier of the alert definition.</summary>
    public string AlertId { get; init; } = "";

    /// <summary>Instrument symbol the alert watches.</summary>
    public string Symbol { get; init; } = "";

    /// <summary>Condition type that caused this event (e.g. "Price Above").</summary>
    public string ConditionType { get; init; } = "";

    /// <summary>UTC timestamp of the event.</summary>
    public DateTime Timestamp { get; init; }

    /// <summary>UTC timestamp parsed from the source notification payload when available.</summary>
    public DateTime SourceTimestamp { get; init; }

    /// <summary>Current count of how many times this alert has fired since reset.</summary>
    public int TriggerCount { get; init; }

    /// <summary>Maximum number of times the alert is allowed to fire. 0 means unlimited.</summary>
    public int MaxTriggers { get; init; }

    /// <summary>The market price that triggered the alert, when available.</summary>
    public decimal? TriggeredPrice { get; init; }

    /// <summary>Custom message configured on the alert for operator/UI display.</summary>
    public string Message { get; init; } = "";

    /// <summary>Optional free-form label supplied by the consumer at creation time.</summary>
    public string DisplayLabel { get; init; } = "";

    /// <summary>Optional user-supplied label. Empty when no label was provided.</summary>
    public string Label { get; init; } = "";

    /// <summary>Quote currency code stored on the alert (ISO 4217, e.g. "USD").</summary>
    public string QuoteCurrency { get; init; } = "";

    /// <summary>Indicators referenced by this alert's conditions.</summary>
    public List<string> RequiredIndicators { get; init; } = [];

    /// <summary>Indicator expressions referenced by this alert's conditions.</summary>
    public Dictionary<string, string> IndicatorExpressions { get; init; } = [];
}
