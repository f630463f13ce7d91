/*
 * Runs scheduled work for live sessions: a gated long-running task runner, a time-bounded fetch of
 * a symbol's latest quote that seeds the session chart, and dispatch of a session-control action
 * to either a remote worker or the local executor. RunScheduledActionAsync holds the shared
 * ConcurrencyGate for the whole run of the work. Quote fetch failures are only logged, while
 * action failures come back as a formatted message that remote sessions also store.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private static async Task RunScheduledActionAsync(Action work, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so Release runs only after a successful acquire; a
        // cancelled wait leaves the gate untouched.
        await ConcurrencyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // LongRunning asks the default scheduler for a dedicated thread so blocking work stays
            // off pool threads; the token only prevents a task that has not yet started.
            await Task.Factory.StartNew(
                () => work(),
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).ConfigureAwait(false);
        }
        finally
        {
            ConcurrencyGate.Release();
        }
    }

    private async Task FetchLatestQuoteAsync(
        LiveSessionEntry session,
        ILiveBrokerLatestQuoteSource quoteSource,
        long symbolId)
    {
        var startTicks = Stopwatch.GetTimestamp();
        try
        {
            // The linked source ends the fetch either when the session stops or after
            // QuoteFetchTimeout, whichever comes first.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token);
            timeoutSource.CancelAfter(QuoteFetchTimeout);

            var quote = await quoteSource.GetLatestQuoteAsync(symbolId, timeoutSource.Token).ConfigureAwait(false);
            // A quote that arrives after the session was cancelled is dropped without logging.
            if (session.Cts.IsCancellationRequested)
            {
                return;
            }

            if (quote is null)
            {
                Logger.LogInformation(Localization.Messages.LatestQuoteMissing(), session.Id, session.Symbol);
                return;
            }

            quote.Validate(symbolId);
            var quoteTimeUtc = DateTimeOffset.FromUnixTimeMilliseconds(quote.TimestampUnixMilliseconds).UtcDateTime;
            // TryApplyQuote decides whether the bid and ask are used and invokes the publish
            // callback; its result only picks the log wording.
            var applied = session.ChartSession.TryApplyQuote(
                quote.Bid,
                quote.Ask,
                () => PublishSeededQuote(session, quote, quoteTimeUtc));

            Logger.LogInformation(
                Localization.Messages.LatestQuoteSeeded(),
                session.Id,
                session.Symbol,
                applied ? Localization.Messages.QuoteApplied() : Localization.Messages.QuoteSkipped(),
                quote.Bid,
                quote.Ask,
                (DateTime.UtcNow - quoteTimeUtc).TotalSeconds,
                (long)Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds);
        }
        catch (OperationCanceledException) when (session.Cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A timeout raised by the linked source is not a session cancellation, so it lands
            // here and is logged as a failed fetch.
            Logger.LogInformation(Localization.Messages.LatestQuoteFailed(), session.Id, session.Symbol, ex.Message);
        }
    }

    private async Task<string?> ExecuteSessionActionAsync(
        string actionName,
        LiveSessionEntry session,
        CancellationToken cancellationToken)
    {
        var request = new LiveSessionActionRequest
        {
            ActionId = Localization.Messages.SessionControlActionId(),
            Parameters = new Dictionary<string, object>
            {
                [Localization.Messages.ActionParameterKey()] = actionName
            }
        };

        string? errorMessage = null;
        try
        {
            LiveSessionActionResponse? response;
            if (session.IsRemote)
            {
                // A client is built only when RunningOn names a worker; with no client the
                // response stays null.
                using var client = string.IsNullOrEmpty(session.RunningOn)
                    ? null
                    : RemoteWorkerClientFactory.CreateClientForSafetyOrCleanup(session.RunningOn, true);
                // A missing client or RemoteSessionId gives a null response, which becomes the
                // generic failure message below.
                response = client is null || string.IsNullOrEmpty(session.RemoteSessionId)
                    ? null
                    : await client.TriggerLiveSessionActionAsync(session.RemoteSessionId, request, cancellationToken);
            }
            else
            {
                response = await ExecuteSessionActionAsync(session, request, cancellationToken);
            }

            // Success requires FleetEntryGuardApplied to be true; a null flag counts as failure.
            if (response is null || !response.FleetEntryGuardApplied.GetValueOrDefault())
            {
                errorMessage = response?.Message ?? Localization.Messages.RemoteActionFailed();
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Exceptions are caught only while the caller's token is not cancelled; otherwise they
            // propagate.
            errorMessage = ex.Message;
        }

        if (errorMessage is not null)
        {
            errorMessage =
                $"{Localization.Messages.RemoteActionErrorPrefix()}{session.Id}" +
                $"{Localization.Messages.RemoteActionErrorWorker()}{session.RunningOn ?? Localization.Messages.UnknownWorker()}" +
                $"{Localization.Messages.RemoteActionErrorSeparator()}{errorMessage}";
        }

        // Only remote sessions record the outcome, and a success writes null, clearing any earlier
        // error or tracked phase.
        if (session.IsRemote)
        {
            if (actionName == Localization.Messages.PhaseTrackedAction())
            {
                session.CurrentPhase = errorMessage;
            }

            session.LastError = errorMessage;
        }

        return errorMessage;
    }
}
