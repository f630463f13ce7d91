using System.Collections.Generic;
using WELVORO.Core.Events;

namespace WELVORO.Screener.Models;

/// <summary>
/// One alert rule (record). Stored as JSON inside the user's <c>AlertRules.json</c>
/// in <c>{DataPath}/Plugins/Screener/</c>. The file is shareable between users / PCs.
/// </summary>
public sealed record AlertRule
{
    /// <summary>Stable per-user id. Survives renames.</summary>
    public required string Id { get; init; }

    /// <summary>Screener this rule is attached to (for display / filter in the UI).</summary>
    public required string Scope { get; init; }

    /// <summary>Optional UI row this rule targets. Empty = all rows of the screener.</summary>
    public string RowId { get; init; }

    /// <summary>Clause to evaluate per row.</summary>
    public required CriteriaClause Condition { get; init; }

    /// <summary>Channels to fire on (set by multi-select in the manager).</summary>
    public List<AlertChannel> Channels { get; init; } = [];

    /// <summary>Per-(rule, row) hysteresis. After firing once, won't fire again for at least this many ms.</summary>
    public int DebounceMs { get; init; } = 1000;

    /// <summary>Only evaluate on the False→True transition of the condition. False = level-triggered.</summary>
    public bool RequireCrossover { get; init; } = true;

    /// <summary>Template body. <c>{row}</c>, <c>{value}</c>, <c>{column}</c>, <c>{scope}</c>, <c>{symbol}</c>, <c>{price}</c> substituted.</summary>
    public string? Message { get; init; }

    /// <summary>Per-recipient email override. Empty = use TalkSpace setting.</summary>
    public string EmailTo { get; init; }

    /// <summary>Per-recipient chat-id override. Empty = use TalkSpace setting.</summary>
    public string TelegramChatId { get; init; }

    /// <summary>Per-recipient channel-id override. Empty = use TalkSpace setting.</summary>
    public string DiscordChannelId { get; init; }

    /// <summary>Capture a candle-chart snapshot via WELVORO.Chart and attach as a PNG to the outbound message.</summary>
    public bool IncludeChart { get; init; } = false;

    /// <summary>Number of bars rendered when snapshotting the candle chart.</summary>
    public int ChartBars { get; init; } = 120;

    /// <summary>Reply-window TTL in seconds. After this, the scan worker stops polling user channels for this rule's reply.</summary>
    public int ReplyTtlSeconds { get; init; } = 86400; // 24h

    /// <summary>Reply actions offered to the user; empty list means informational alert with no reply.</summary>
    public List<UserAlertActionDefinition> ReplyActions { get; init; } = [];
}
