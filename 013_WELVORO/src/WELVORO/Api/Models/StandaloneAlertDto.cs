/*
 * Record that adds runtime trigger state, counters, timestamps, cooldown settings and trigger
 * history to the fields inherited from StandaloneAlertDefinition; every property is init-only, so
 * values are set at construction or through a with expression.
 */
namespace WELVORO.Api.Models;

/// <summary>
/// StandaloneAlertDefinition together with its runtime trigger state and history.
/// </summary>
public sealed record StandaloneAlertDto : StandaloneAlertDefinition
{
    /// <summary>
    /// String properties default to an empty string, so an unset value reads as empty rather than
    /// null.
    /// </summary>
    public string State { get; init; } = "";

    public bool IsTriggered { get; init; }

    public int TriggerCount { get; init; }

    public int? MaxTriggers { get; init; }

    public DateTime CreatedAt { get; init; }

    public DateTime UpdatedAt { get; init; }

    public string QuoteCurrency { get; init; } = "";

    public string DisplayLabel { get; init; } = "";

    public DateTime? TriggeredAt { get; init; }

    public DateTime? ResetAt { get; init; }

    public decimal? LastPrice { get; init; }

    public long Revision { get; init; }

    public DateTime? LastTriggeredAt { get; init; }

    public DateTime? CooldownEndsAt { get; init; }

    public int TotalTriggers { get; init; }

    public int RemainingTriggers { get; init; }

    public bool AutoDisable { get; init; }

    public DateTime? DeactivatedAt { get; init; }

    public string Message { get; init; } = "";

    public string Origin { get; init; } = "";

    /// <summary>
    /// History lists start empty instead of null; the record itself does not keep their lengths in
    /// step.
    /// </summary>
    public List<int> TriggerIndexes { get; init; } = [];

    public List<decimal?> TriggerPrices { get; init; } = [];

    public List<DateTime> TriggerTimes { get; init; } = [];

    public int CooldownSeconds { get; init; }

    public DateTime? ArmedAfter { get; init; }

    public List<DateTime> ResetTimes { get; init; } = [];
}
