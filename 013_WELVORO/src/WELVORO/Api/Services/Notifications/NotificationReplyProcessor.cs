/*
 * Handles replies to alert notifications: it checks a claimed reply against per-provider
 * notification settings, records button presses through the action store, and asks an optionally
 * registered action executor for execution accounts and late-entry quotes. Late-entry quoting
 * claims the notification first, then turns every non-action claim outcome or settings rejection
 * into an unavailable quote before building an execution request. When no executor is registered,
 * the account and quote paths return an empty response or an unavailable quote instead of
 * throwing.
 */
using WELVORO.Algorithms;
using WELVORO.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Validation;

namespace WELVORO.Api.Services.Notifications;

public sealed partial class NotificationReplyProcessor(
    NotificationSettingsStore store,
    NotificationActionStore actions,
    IServiceProvider serviceProvider,
    ILogger<NotificationReplyProcessor> logger)
{
    internal const string WildcardChannel = "*";
    /// <summary>
    /// Returned as the unavailable reason when the claim comes back as StillActive; nothing is
    /// executed in that case.
    /// </summary>
    private const string ActiveButtonsReply = "This alert's buttons are still active; press the button instead. No action was taken.";
    internal const string AppChannel = "app";
    /// <summary>
    /// Called with the alert id only after a press has been logged without error; when null, the
    /// callback is skipped.
    /// </summary>
    private readonly Action<string>? onExecutionAttempt;

    /// <summary>
    /// The executor is resolved from the service provider on every call, so a runtime without one
    /// gets an empty accounts response.
    /// </summary>
    public async Task<AlertExecutionAccountsResponse> ReadExecutionAccountsAsync(CancellationToken cancellationToken = default)
        => serviceProvider.GetService<INotificationActionExecutor>() is { } executor
            ? await executor.GetExecutionAccountsAsync(cancellationToken).ConfigureAwait(false)
            : new AlertExecutionAccountsResponse();

    /// <summary>
    /// Telegram and Discord each require the provider to be enabled, the user to be in its allowed
    /// user ids and the destination to pass its allowed chat or channel check. The guards are tried
    /// in order, so the first failing one returns false, and any other normalized provider is
    /// refused.
    /// </summary>
    private static bool Authorized(NotificationSettingsDto settings, CacheKey claimed) => NotificationProviderChannels.Normalize(claimed.Provider) switch
    {
        TelegramNotificationTransport.ProviderId when !settings.Telegram.Enabled => false,
        TelegramNotificationTransport.ProviderId when !Listed(claimed.UserId, settings.Telegram.AllowedUserIds) => false,
        TelegramNotificationTransport.ProviderId when !Allowed(claimed.DestinationId, settings.Telegram.AllowedChatIds) => false,
        TelegramNotificationTransport.ProviderId => true,
        DiscordNotificationTransport.ProviderId when !settings.Discord.Enabled => false,
        DiscordNotificationTransport.ProviderId when !Listed(claimed.UserId, settings.Discord.AllowedUserIds) => false,
        DiscordNotificationTransport.ProviderId when !Allowed(claimed.DestinationId, settings.Discord.AllowedChannelIds) => false,
        DiscordNotificationTransport.ProviderId => true,
        _ => false
    };

    private async Task RecordClaimedPressAsync(
        ClaimedNotificationAction claimed,
        string provider,
        string source,
        string reason,
        CancellationToken cancellationToken)
    {
        // A press without an alert id is not recorded at all.
        if (string.IsNullOrWhiteSpace(claimed.AlertId))
            return;

        // Recording is best-effort: store failures are logged as warnings and swallowed so the
        // reply flow continues, while cancellation still propagates to the caller.
        try
        {
            await actions.LogPressAsync(claimed.AlertId, provider, claimed.ActionWord, source, reason, cancellationToken, claimed.TargetAccountKey).ConfigureAwait(false);
            onExecutionAttempt?.Invoke(claimed.AlertId);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            logger.LogWarning(failure, "Notification response could not be recorded for {NotificationId}.", claimed.AlertId);
        }
    }

    private async Task RecordActionPressAsync(
        string alertId,
        string provider,
        string source,
        string reason,
        CancellationToken cancellationToken,
        string? account)
    {
        if (string.IsNullOrWhiteSpace(alertId))
            return;

        try
        {
            // This press is logged against the app channel rather than against a claimed provider.
            await actions.LogPressAsync(alertId, AppChannel, provider, source, reason, cancellationToken, account).ConfigureAwait(false);
            onExecutionAttempt?.Invoke(alertId);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            logger.LogWarning(failure, "Notification response could not be recorded for {NotificationId}.", alertId);
        }
    }

    public async Task<LiveLateEntryQuote> QuoteClaimedAsync(
        IReadOnlyList<string> notificationIds,
        string provider,
        IReadOnlyDictionary<string, object?>? parameters,
        CancellationToken cancellationToken = default)
    {
        var settings = store.Get(false);
        // Only the Action claim kind falls through to the settings and executor checks;
        // AlreadyUsed, StillActive and any other kind return an unavailable quote with their own
        // message.
        var claimed = await actions.AuthorizeAndClaimLateEntryAsync(notificationIds, provider, cancellationToken).ConfigureAwait(false);
        switch (claimed.Kind)
        {
            case NotificationClaimKind.Action: break;
            case NotificationClaimKind.AlreadyUsed: return LiveLateEntryQuote.Unavailable(AlreadyUsedReply(claimed));
            case NotificationClaimKind.StillActive: return LiveLateEntryQuote.Unavailable(ActiveButtonsReply);
            default: return LiveLateEntryQuote.Unavailable("This notification can no longer be acted on.");
        }

        // Reply yields a rejection message, or null when the settings permit the claimed target
        // account for the app channel.
        var rejection = Reply(settings, claimed, AppChannel, TargetAccount(claimed, claimed.TargetAccountKey));
        if (rejection is not null)
            return LiveLateEntryQuote.Unavailable(rejection);
        var executor = serviceProvider.GetService<INotificationActionExecutor>();
        if (executor is null)
            return LiveLateEntryQuote.Unavailable("Late-entry validation is not available in this runtime.");
        try
        {
            // The request carries the claimed session, instance, account, action and action word,
            // with the caller's parameters merged with the stored ones.
            return await executor.QuoteLateEntryAsync(new NotificationActionExecutionRequest
            {
                TargetSessionId = claimed.TargetSessionId,
                TargetInstanceKey = claimed.TargetInstanceKey,
                TargetAccountKey = claimed.TargetAccountKey,
                ActionId = claimed.ActionId,
                Parameters = Merge(claimed.Params, parameters),
                ActionWord = claimed.ActionWord,
                LateEntry = true
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OperationCanceledException)
        {
            // Any quote failure other than cancellation is logged and becomes an unavailable quote
            // telling the user the notification remains active.
            logger.LogError(caught, "Late-entry quote failed for notification {NotificationId}.", claimed.AlertId);
            return LiveLateEntryQuote.Unavailable("The live market was unavailable while validating this trade; the notification remains active.");
        }
    }
}
