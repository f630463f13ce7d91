using System.Collections.Generic;
using WELVORO.Core.Models;

namespace WELVORO.Core.Events;

/// <summary>
/// Universal text alert that the central alert dispatcher forwards to the
/// supervisor LLM, and which adapters can also render directly as a
/// status-bar toast / Telegram message / Discord message even when no LLM
/// is reviewing the user's queue.
///
/// Compared to <see cref="DecisionRequiredEvent"/>:
///   - DecisionRequired is operator-directed ("asks the next turn to react
///     to this") and binds to a conversation / inbox.
///   - UserAlert is a notice ("you should know about X").
///
/// Inbound replies: the user can respond to a UserAlert via Telegram /
/// Discord Reply, /r, the WebUI inbox, or the desktop pill, and the
/// reply text is delivered as a regular <see cref="UserMessageEvent"/>.
/// </summary>
public sealed record UserAlertEvent : EngineEvent
{
    /// <summary>
    /// The timestamp is only handed to the base event. Message is required, so every initializer
    /// has to set it. The default ReplyTtlSeconds of 86400 is 24 × 60 × 60, one day. ChartBars of
    /// 120 only matters when IncludeChart is true. ReplyActions defaults to the shared empty array,
    /// so a plain notice allocates nothing and can be enumerated without a null check. The default
    /// Context ignores key case, so "Pair" and "pair" name one entry. A dictionary passed through
    /// init replaces it and keeps its own comparer. As a record, equality compares ReplyActions and
    /// Context by reference, and a with-copy shares both collections with the original.
    /// </summary>
    public UserAlertEvent(DateTime timestamp) : base(timestamp)
    {
    }

    /// <summary>Required user-facing message body. One-line summary first.</summary>
    public required string Message { get; init; }

    /// <summary>Optional title — short subject shown to the user. Adapters
    /// render title + message for rich channels (Telegram bold title +
    /// body, Discord embed) or fall back to message-only.</summary>
    public string? Title { get; init; }

    /// <summary>Optional symbol reference for chart attachments / link
    /// rendering. Falls back to the dispatcher's host-default symbol
    /// when null (when chart generation is requested).</summary>
    public Symbol? Symbol { get; init; }

    /// <summary>Optional timeframe for chart generation.</summary>
    public Timeframe? Timeframe { get; init; }

    /// <summary>
    /// When true and the dispatcher has chart-image capability wired up,
    /// it attaches a chart image of (Symbol, Timeframe). When false or
    /// the dispatcher lacks chart capability, alert ships text-only.
    /// </summary>
    public bool IncludeChart { get; init; } = false;

    /// <summary>
    /// Number of bars to seed when <see cref="IncludeChart"/> is true.
    /// Default 120 mirrors the chart-send helpers.
    /// </summary>
    public int ChartBars { get; init; } = 120;

    /// <summary>
    /// Seconds the user has to reply before the dispatcher gives up on
    /// waiting for an inbound message to close the loop. Defaults to 24 hours.
    /// </summary>
    public int ReplyTtlSeconds { get; init; } = 86400;

    /// <summary>
    /// Optional buttons (actions) attached to the alert. Empty for a
    /// pure informational message; populated when the alert needs a
    /// "click to act" experience.
    /// </summary>
    public IReadOnlyList<UserAlertActionDefinition> ReplyActions { get; init; }
        = System.Array.Empty<UserAlertActionDefinition>();

    /// <summary>
    /// Restrict alert delivery to a specific UI / chat session. Null
    /// → broadcast to every active UI session and bound chat destination.
    /// </summary>
    public string? TargetSessionId { get; init; }

    /// <summary>
    /// Restrict to a specific in-process strategy instance — useful when
    /// the alert is a per-strategy concern (e.g. "instance #3 entity
    /// CB tripped") and only those destinations should see it.
    /// </summary>
    public string? TargetInstanceKey { get; init; }

    /// <summary>
    /// Free-form source tag — "alert.routingFailed", "alert.anomaly",
    /// "alert.controlOutcome", "intel.proposed.promoted", etc. Used by
    /// adapters to filter / group alerts in the WebUI inbox and desktop
    /// pill, and stamped into the audit log entry for traceability.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>
    /// Optional structured context bag — the AlertDispatcher renders this
    /// as a small key/value table inside the message body so the LLM /
    /// user gets the exact parameters that triggered the alert.
    /// Values should be primitives (string / numbers / bool); the
    /// dispatcher .ToString()s them at render time.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Context { get; init; }
        = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}
