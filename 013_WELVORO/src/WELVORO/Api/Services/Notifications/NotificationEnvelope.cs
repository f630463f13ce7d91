using WELVORO.Algorithms;
using WELVORO.Api.Models;
using WELVORO.Screener.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>Shared notification event envelope for bell inbox and fan-out delivery.</summary>
public sealed record NotificationEnvelope
{
    /// <summary>
    /// The bell inbox sets these six members; delivery senders (live sessions, screeners) set the
    /// title, source and message members below instead. An empty string is no error, so no value
    /// check happens here.
    /// </summary>
    public string NotificationId { get; init; } = "";
    public string EventId { get; init; } = "";
    public required string Title { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// Severity and SourceKind are free strings that this record does not restrict to a fixed set.
    /// </summary>
    public string Severity { get; init; } = "";
    public required string SourceKind { get; init; }

    // ── Delivery fields (live sessions, screeners, chat channels) ───────────
    /// <summary>The alert this notification tells of, when it comes from one.</summary>
    public string Id { get; init; } = "";
    public string? SourceId { get; init; }
    public string? SourceSessionId { get; init; }
    public string Message { get; init; } = "";
    public string? Symbol { get; init; }
    public string? Timeframe { get; init; }
    public string? Market { get; init; }
    public IReadOnlyDictionary<string, string> Context { get; init; } = new Dictionary<string, string>();
    /// <summary>Chat or channel ids to deliver to; empty means each channel's default destination.</summary>
    public IReadOnlyList<string> DestinationIds { get; init; } = [];

    /// <summary>Source kinds the senders name.</summary>
    public static class KnownSourceKinds
    {
        public const string Strategy = "strategy";
    }
    /// <summary>
    /// Defaults to an empty string rather than null, so readers get "" when the sender sets no
    /// time. No format is enforced.
    /// </summary>
    public string Timestamp { get; init; } = "";
    /// <summary>
    /// A new envelope starts as "pending" unless the initializer sets another status. A
    /// with-expression keeps the current value.
    /// </summary>
    public string Status { get; init; } = "pending";
    /// <summary>System instruction injected into LLM context for notification execution.</summary>
    public string? AiInstructionJson { get; init; }
    /// <summary>
    /// Workspace chart layout saved by the notification configurator (<c>Layout[]</c> JSON).
    /// Chart renderers should load and open these tabs before drawing.
    /// </summary>
    public string? ChartLayoutJson { get; init; }
    /// <summary>
    /// When non-empty, the Telegram composer sends this as the caption instead of <see cref="Body"/>.
    /// </summary>
    public string? TelegramCaption { get; init; }
    /// <summary>
    /// Record equality compares these list members by reference, so two envelopes holding equal
    /// specs in different list instances are not equal. Null and an empty list are distinct values.
    /// </summary>
    public IReadOnlyList<NotificationChartIndicatorSpec>? IndicatorSpecs { get; init; }
    /// <summary>
    /// Full indicator definitions from the notification configurator. Chart renderers can attach
    /// these to open layout panes before evaluating numeric overlays when needed.
    /// </summary>
    public IReadOnlyList<ChartIndicatorDefinition>? ChartIndicatorDefinitions { get; init; }
    /// <summary>Numeric indicator point series (e.g. SMA) computed for the trigger bar; rendered as panel overlays.</summary>
    public IReadOnlyList<ChartIndicatorSeriesDto>? IndicatorSeries { get; init; }
    /// <summary>Screener row click-navigation metadata.</summary>
    public WELVORO.Screener.Models.ScreenerRowSpec? ScreenerRowSpec { get; init; }

    // ── LLM fields ───────────────────────────────────────────────────────────
    /// <summary>Full serialised LLM context (§10c–§10h payload) — useful for §10j/§10k/§10l checkpoints.</summary>
    public IReadOnlyDictionary<string, string>? NotificationConcept { get; init; }
    /// <summary>BUY/SELL/HOLD verdicts from all registered LLM agents in §9+.</summary>
    public IReadOnlyList<string>? AllAgentVerdicts { get; init; }
    /// <summary>Report lines from The Decider (§9b).</summary>
    public IReadOnlyList<string>? DecisionReport { get; init; }
    /// <summary>"true" when The Decider (§9b) ran and overrode the majority vote.</summary>
    public bool? DeciderUsed { get; init; }
    /// <summary>
    /// OHLCV bars sent to the LLM for the current notification (same slice as the analytical indicators prompt).
    /// Used by the alert-bell SVG preview in place of the main workspace chart.
    /// </summary>
    public IReadOnlyList<NotificationChartBar>? InferenceBars { get; init; }
    /// <summary>
    /// Buttons shown under the message in the bell popover / toast and under the caption on Telegram.
    /// Populated by the concept-driven composer and consumed by <c>POST /api/inbox/notifications/{id}/execute</c>.
    /// </summary>
    public IReadOnlyList<NotificationReplyAction>? ReplyActions { get; init; }
    /// <summary>
    /// When <see langword="true"/>, the JSON payload of every outgoing and incoming LLM message is also
    /// persisted to the on-disk chat log. Default is <see langword="false"/>.
    /// </summary>
    public bool LogLlmPayloadToChatFile { get; init; }
    /// <summary>Numeric execution-analysis score 0–100 forwarded from LLM pipeline.</summary>
    public int AnalyticalScore { get; init; }
}
