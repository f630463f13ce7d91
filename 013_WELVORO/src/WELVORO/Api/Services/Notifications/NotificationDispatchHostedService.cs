/*
 * Turns a notification envelope into what each delivery route needs: a short device push notice, a
 * reason why a Telegram or Discord channel cannot take it, and a chat text held to a length limit
 * with an optional block of action codes. The three static helpers share no state. Each reads only
 * the envelope and the settings or prepared actions it is given.
 */
using WELVORO.Api.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// Background service that delivers outbound notifications to the enabled Telegram and Discord channels and to device push.
/// </summary>
public sealed partial class NotificationDispatchHostedService : BackgroundService
{
    private NotificationPublisher publisher;
    private NotificationSettingsStore settingsStore;
    private NotificationActionStore actionStore;
    private NotificationChartCaptureCoordinator chartCapture;
    private TelegramBotClient telegramClient;
    private DiscordBotClient discordClient;
    private NotificationRuntimeStatus runtimeStatus;
    private ILogger<NotificationDispatchHostedService> logger;
    public const int MaxConcurrentDispatches = 8;
    private readonly NotificationDeliveryFeed deliveryFeed;
    private readonly DevicePush.DevicePushService devicePush;
    public const string AppButtonsProvider = "app";
    internal const string NoChannelMessage = "No supported, enabled notification channel is configured.";
    internal const string InAppOnlyMessage = "In the app only: no Telegram or Discord channel is set up.";
    internal static DevicePush.DevicePushNotice BuildPushNotice(NotificationEnvelope envelope)
    {
        // Only the title, the message with its market line and a hashed alert tag reach the phone.
        var message = envelope.Message.Trim();
        // Only the non-blank parts are joined. For example, Symbol "BTC" with a blank timeframe
        // gives "BTC". If both are blank the line is empty, and Contains on an empty string is
        // true, so the message is used unchanged.
        var marketLine = string.Join(' ', new[] { envelope.Symbol, envelope.Timeframe }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // If the market line is not already in the message, it is appended right after the trimmed
        // message with no separator between them.
        var body = message.Contains(marketLine, StringComparison.Ordinal) ? message : string.Join(string.Empty, new[] { message, marketLine }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // Only market alerts that have an id get a tag and an alert target when opened. Every
        // other source gets null for both.
        var hasAlertId = envelope.SourceKind == NotificationSources.MarketAlert && !string.IsNullOrWhiteSpace(envelope.Id);
        return new DevicePush.DevicePushNotice("alert", string.IsNullOrWhiteSpace(envelope.Title) ? "Algo Market Maker" : envelope.Title.Trim(), body,
            hasAlertId ? DevicePush.DevicePushKeys.Hash("alert:" + envelope.Id) : null) { Open = new DevicePush.DevicePushOpen { Type = "alert", AlertId = hasAlertId ? envelope.Id : null, Symbol = envelope.Symbol, Timeframe = envelope.Timeframe, Market = envelope.Market } };
    }
    /// <summary>
    /// Returns a sentence saying why this channel cannot deliver the envelope, or null when it can.
    /// Any channel name other than the Telegram one reads the Discord settings.
    /// </summary>
    private static string GetChannelProblem(string channel, NotificationEnvelope envelope, NotificationSettingsDto settings)
    {
        var enabled = channel == NotificationChannelBindingStore.ChannelTelegram ? settings.Telegram.Enabled : settings.Discord.Enabled;
        var botToken = channel == NotificationChannelBindingStore.ChannelTelegram ? settings.Telegram.BotToken : settings.Discord.BotToken;
        var defaultDestination = channel == NotificationChannelBindingStore.ChannelTelegram ? settings.Telegram.DefaultChatId : settings.Discord.DefaultChannelId;
        var allowed = channel == NotificationChannelBindingStore.ChannelTelegram ? settings.Telegram.AllowedChatIds : settings.Discord.AllowedChannelIds;
        // Destinations named on the envelope take priority. The default destination is used only
        // when the channel is enabled and the default is not blank.
        var destinations = envelope.DestinationIds.Count > 0 ? envelope.DestinationIds : enabled && !string.IsNullOrWhiteSpace(defaultDestination) ? new[] { defaultDestination } : Array.Empty<string>();
        // The checks run in order, so a disabled channel reports that even if its token is also
        // missing.
        if (!enabled) return channel + " channel is disabled.";
        if (string.IsNullOrWhiteSpace(botToken)) return channel + " bot token is not configured.";
        if (destinations.Count == 0) return channel + " destination chat is required.";
        // One allowed destination among several is enough to pass.
        if (!destinations.Any(destination => allowed.Contains(destination))) return channel + " destination is not allowed.";
        return null!;
    }
    // Only the message area is shortened; the action codes always fit or the call fails.
    internal static string BuildMessageText(NotificationEnvelope envelope, PreparedNotificationActions prepared, int maxLength)
    {
        StringBuilder body;
        // Screener envelopes use their own body, with no title, market line or context lines added
        // here.
        if (envelope.SourceKind == NotificationSources.MarketScreener)
            body = BuildScreenerBody(envelope);
        else
        {
            body = new StringBuilder().AppendLine(envelope.Title.Trim()).AppendLine(envelope.Message.Trim());
            if (!string.IsNullOrWhiteSpace(envelope.Symbol) || !string.IsNullOrWhiteSpace(envelope.Timeframe))
                body.AppendLine((envelope.Symbol + " · " + envelope.Timeframe).Trim());
            // Context pairs are sorted by ordinal key so their order in the text stays the same on
            // every send. Market alerts leave them out.
            if (envelope.SourceKind != NotificationSources.MarketAlert)
                foreach (var entry in envelope.Context.OrderBy(pair => pair.Key, StringComparer.Ordinal)) body.AppendLine($"{entry.Key}: {entry.Value}");
        }

        var actions = new StringBuilder();
        if (prepared is not null)
        {
            actions.AppendLine();
            actions.AppendLine($"Actions — expires {prepared.ExpiresAtUtc:o}");
            foreach (var code in prepared.Codes) actions.AppendLine($"{code.ExactCode} = {code.Label}");
            actions.Append("Use the code, not screen position.");
        }
        var text = body.ToString().TrimEnd();
        var footer = actions.ToString();
        // A footer exactly as long as the limit also throws, so any footer that passes leaves at
        // least one character for the body.
        if (footer.Length >= maxLength) throw new InvalidOperationException("The action codes do not fit in the message length limit.");
        var available = Math.Max(0, maxLength - footer.Length);
        // For example, with a limit of 100 and a 40-character footer, 60 characters are left. A
        // 75-character body is cut to 57, trimmed, and ends with "...". When 3 or fewer characters
        // are left, the body is dropped entirely.
        if (text.Length > available)
            text = available <= 3 ? string.Empty : text.Substring(0, available - 3).TrimEnd() + "...";
        return text + footer;
    }
}
