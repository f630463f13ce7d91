/*
 * Holds the data records for notification settings, per-provider status and test requests.
 * Settings nest one record per provider under a root record, and property initializers supply
 * defaults when a value is not given. The status record bundles one provider status for each of
 * three providers with service-wide flags and counts.
 */
using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

/// <summary>
/// The notification settings as the store, the reply processor and the dispatcher read them; a
/// bot token is kept only in the stored copy, BotTokenConfigured tells whether one is set.
/// </summary>
public sealed record NotificationSettingsDto
{
    public TelegramNotificationSettingsDto Telegram { get; init; } = new();
    public DiscordNotificationSettingsDto Discord { get; init; } = new();
    public MobileNotificationSettingsDto Mobile { get; init; } = new();
    public bool AllowReplyActions { get; init; }
    public bool AllowLiveAccountActions { get; init; }
    public bool IncludeChartByDefault { get; init; }
    public int DefaultChartBars { get; init; } = 120;
    /// <summary>
    /// 24 * 60 * 60 gives 86,400 seconds, so action codes default to a one-day lifetime.
    /// </summary>
    public int ActionCodeTtlSeconds { get; init; } = 24 * 60 * 60;
}

public sealed record TelegramNotificationSettingsDto
{
    public bool Enabled { get; init; }
    public string? BotToken { get; init; }
    public bool BotTokenConfigured { get; init; }
    public string? DefaultChatId { get; init; }
    /// <summary>
    /// Collection expressions start these lists empty rather than null unless an initializer sets
    /// otherwise.
    /// </summary>
    public List<string> AllowedChatIds { get; init; } = [];
    public List<string> AllowedUserIds { get; init; } = [];
}

/// <summary>Discord picks its destinations by channel id.</summary>
public sealed record DiscordNotificationSettingsDto
{
    public bool Enabled { get; init; }
    public string? BotToken { get; init; }
    public bool BotTokenConfigured { get; init; }
    public string? DefaultChannelId { get; init; }
    public List<string> AllowedChannelIds { get; init; } = [];
    public List<string> AllowedUserIds { get; init; } = [];
}

/// <summary>
/// Enabled, Running, Ready and Configured are reported as separate flags, so a provider can be
/// enabled yet not configured or not ready.
/// </summary>
public sealed record NotificationProviderStatusDto(
    bool Enabled,
    bool Running,
    bool Ready,
    bool Configured,
    DateTime? LastSuccessUtc,
    DateTime? LastErrorUtc,
    string? LastError);

public sealed record NotificationStatusDto(
    NotificationProviderStatusDto Telegram,
    NotificationProviderStatusDto Discord,
    NotificationProviderStatusDto Mobile,
    bool ApiRunning,
    bool NotificationsEnabled,
    bool SchedulerRunning,
    int RecentAuditCount,
    int LastProcessedCount);

/// <summary>
/// Only Telegram and Discord can be selected as targets here.
/// </summary>
public sealed record NotificationTestRequest(
    string? EventType,
    string? Message,
    bool Telegram,
    bool Discord,
    string? Title);
