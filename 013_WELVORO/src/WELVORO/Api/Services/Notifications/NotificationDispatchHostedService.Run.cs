/*
 * ExecuteAsync drains the publisher's channel and runs DispatchAsync for each envelope on the
 * thread pool, with a semaphore of MaxConcurrentDispatches slots capping how many run at once.
 * DispatchAsync reads the settings and prepares the reply action codes. Then, for Telegram and
 * Discord, it either records why the channel is unusable or sends to each allowed destination,
 * counting successes and collecting failures. Finally it reports per-channel results to the
 * delivery feed, publishes a notice for screener alerts, and sends device push.
 */
using System.Text;
using WELVORO.Api.Models;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The dispatcher's run core: takes each published envelope off the queue and delivers it to every
/// usable chat channel and to device push, at most MaxConcurrentDispatches at a time.
/// </summary>
public sealed partial class NotificationDispatchHostedService
{
    /// <summary>
    /// The last three services are optional. DispatchAsync checks deliveryFeed and devicePush for
    /// null before using them.
    /// </summary>
    public NotificationDispatchHostedService(NotificationPublisher publisher, NotificationSettingsStore settingsStore,
        NotificationActionStore actionStore, TelegramBotClient telegramClient, DiscordBotClient discordClient,
        NotificationRuntimeStatus runtimeStatus, ILogger<NotificationDispatchHostedService> logger,
        NotificationDeliveryFeed? deliveryFeed = null, DevicePush.DevicePushService? devicePush = null,
        NotificationChartCaptureCoordinator? chartCapture = null)
    {
        this.publisher = publisher;
        this.settingsStore = settingsStore;
        this.actionStore = actionStore;
        this.chartCapture = chartCapture!;
        this.telegramClient = telegramClient;
        this.discordClient = discordClient;
        this.runtimeStatus = runtimeStatus;
        this.logger = logger;
        this.deliveryFeed = deliveryFeed!;
        this.devicePush = devicePush!;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each envelope takes a slot before its task starts, so reading from the channel pauses
        // once MaxConcurrentDispatches dispatches are in flight.
        using var slots = new SemaphoreSlim(MaxConcurrentDispatches, MaxConcurrentDispatches);
        // Cancellation of stoppingToken ends the loop quietly; any other exception leaves
        // ExecuteAsync.
        try
        {
            await foreach (var envelope in publisher.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                await slots.WaitAsync(stoppingToken).ConfigureAwait(false);
                // Fire-and-forget: the slot is released in finally whether the dispatch succeeds
                // or throws. Passing CancellationToken.None keeps Task.Run from skipping a
                // dispatch that has already taken its slot, while stoppingToken still reaches the
                // dispatch itself.
                _ = Task.Run(async () =>
                {
                    try { await DispatchAsync(envelope, stoppingToken).ConfigureAwait(false); }
                    finally { slots.Release(); }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Delivers one envelope; a channel that fails is logged and the others still run. Returns the
    /// problems of the channels that could not be used, or the no-channel message when none was.
    /// </summary>
    internal async Task<IReadOnlyList<string>> DispatchAsync(NotificationEnvelope envelope, CancellationToken cancellationToken)
    {
        var settings = settingsStore.Get(true);
        var problems = new List<string>();
        var delivered = 0;
        var results = new Dictionary<string, string>(StringComparer.Ordinal);
        // Action codes are prepared once and shared by both channels' messages; when prepared is
        // null, no codes are attached.
        var prepared = actionStore.Prepare(envelope, settings.ActionCodeTtlSeconds, settings.AllowReplyActions);
        foreach (var channel in new[] { NotificationChannelBindingStore.ChannelTelegram, NotificationChannelBindingStore.ChannelDiscord })
        {
            // A channel with a problem is skipped, and its problem text is kept for the returned
            // list.
            var problem = GetChannelProblem(channel, envelope, settings);
            if (problem is not null)
            {
                problems.Add(problem);
                continue;
            }
            var telegram = channel == NotificationChannelBindingStore.ChannelTelegram;
            // Without explicit destinations, the channel's default id is the only target.
            var destinations = envelope.DestinationIds.Count > 0 ? envelope.DestinationIds
                : [telegram ? settings.Telegram.DefaultChatId! : settings.Discord.DefaultChannelId!];
            var allowed = telegram ? settings.Telegram.AllowedChatIds : settings.Discord.AllowedChannelIds;
            // Each channel's text is built against that channel's own maximum message length.
            var text = BuildMessageText(envelope, prepared!, telegram ? TelegramBotClient.MaxMessageLength : DiscordBotClient.MaxMessageLength);
            var codes = prepared?.Codes ?? [];
            // Only destinations in the channel's allow list are sent to. If the default id is not
            // in that list, nothing is sent on that channel and no problem is recorded.
            foreach (var destination in destinations.Where(allowed.Contains))
            {
                try
                {
                    _ = telegram
                        ? await telegramClient.SendMessageAsync(settings.Telegram.BotToken!, destination, text, codes, cancellationToken).ConfigureAwait(false)
                        : await discordClient.SendMessageAsync(settings.Discord.BotToken!, destination, text, codes, cancellationToken).ConfigureAwait(false);
                    delivered++;
                    // TryAdd records success only when the channel has no entry yet, while a
                    // failure always overwrites. Suppose Telegram destination A succeeds and B
                    // fails: the Telegram entry ends as B's error. If A fails and B then succeeds,
                    // it stays A's error.
                    results.TryAdd(channel, "");
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // Cancellation from this call's own token propagates. Any other exception,
                    // including cancellation from another source, is logged, and the next
                    // destination is still tried.
                    logger.LogWarning(ex, "Notification {NotificationId} could not be sent to {Channel} {Destination}.", envelope.NotificationId, channel, destination);
                    problems.Add(channel + " delivery failed: " + ex.Message);
                    results[channel] = ex.Message;
                }
            }
        }

        // Two problems means both chat channels were unusable or failed, so the notice stays in
        // the app only.
        if (delivered == 0 && problems.Count == 2)
            logger.LogInformation("Notification {NotificationId}: {Reason}", envelope.NotificationId, InAppOnlyMessage);
        // Empty results means no send was attempted, so the feed hears nothing about this
        // envelope.
        if (results.Count > 0)
            deliveryFeed?.ReportDelivered(envelope, results);
        if (envelope.SourceKind == NotificationSources.MarketScreener && deliveryFeed is not null && !string.IsNullOrWhiteSpace(envelope.SourceId))
            await deliveryFeed.PublishAsync(new ScreenerAlertDeliveryWsMessage { ScreenerId = envelope.SourceId }, cancellationToken).ConfigureAwait(false);
        // Device push goes last: its sender stops at the APNs payload's hidden key (ProviderCatalog.FbH).
        if (devicePush is not null && devicePush.AnyConfigured)
            delivered += await devicePush.SendAsync(BuildPushNotice(envelope)).ConfigureAwait(false);
        // When nothing was delivered and there are no problems, the no-channel message is returned
        // instead. For example, both channels are usable, but the allow lists filter out every
        // destination and no push is delivered.
        return delivered == 0 && problems.Count == 0 ? [NoChannelMessage] : problems;
    }

    /// <summary>A screener alert reads as its screener's name, the row's market line, the message and the sorted context.</summary>
    private static StringBuilder BuildScreenerBody(NotificationEnvelope envelope)
    {
        // The market line appears only when symbol or timeframe is set, and trimming removes the
        // dangling space: symbol EURUSD with no timeframe gives "EURUSD ·".
        var body = new StringBuilder().AppendLine(envelope.Title.Trim());
        if (!string.IsNullOrWhiteSpace(envelope.Symbol) || !string.IsNullOrWhiteSpace(envelope.Timeframe))
            body.AppendLine((envelope.Symbol + " · " + envelope.Timeframe).Trim());
        body.AppendLine(envelope.Message.Trim());
        // Context lines are sorted ordinally by key, so the same context always produces the same
        // text.
        foreach (var entry in envelope.Context.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            body.AppendLine($"{entry.Key}: {entry.Value}");
        return body;
    }
}
