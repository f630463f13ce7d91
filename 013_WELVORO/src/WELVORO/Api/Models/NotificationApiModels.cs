using System;
using System.Collections.Generic;

namespace WELVORO.Api.Models;

public sealed record NotificationSettingsDto(
    TelegramNotificationSettingsDto Telegram,
    DiscordNotificationSettingsDto Discord,
    MobileNotificationSettingsDto Mobile,
    bool NotifyAllUsers,
    bool NotifyAllAccounts,
    bool FilterSymbols,
    int DashboardIntervalMinutes,
    int LogIntervalMinutes);

public sealed record TelegramNotificationSettingsDto(
    bool Enabled,
    string? BotToken,
    bool NotifyAllUsers,
    string? ChatId,
    List<string>? ChatIds,
    List<string>? SelectedUserIds);

/// <summary>
/// Unlike Telegram, recipients here are picked by username rather than id, and the single ChannelId
/// sits beside a list still named ChatIds.
/// </summary>
public sealed record DiscordNotificationSettingsDto(
    bool Enabled,
    string? BotToken,
    bool NotifyAllUsers,
    string? ChannelId,
    List<string>? ChatIds,
    List<string>? SelectedUserUsernames);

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
/// Only Telegram and Discord have target flags; a test request has no switch for the mobile
/// channel.
/// </summary>
public sealed record NotificationTestRequest(
    string? EventType,
    string? Message,
    bool Telegram,
    bool Discord,
    string? Title);
