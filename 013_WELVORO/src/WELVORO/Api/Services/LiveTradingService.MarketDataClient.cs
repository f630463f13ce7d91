/*
 * Prepares market-data clients, wraps execution-event waits, applies a broker's protection-resize
 * setting and runs start/stop actions on live sessions. A market-data client is either the
 * caller's own instance or a newly created and connected one, and the returned flag says which.
 * Session actions set flags on the session and then run one queued command on each linked session
 * in turn, waiting for each to finish.
 */
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns the client to use and whether the caller now owns it and must dispose it; a reused
    /// client comes back with false.
    /// </summary>
    private async Task<(ILiveBrokerClient Client, bool OwnsClient)> EnsureMarketDataClientAsync(
        ILiveBrokerClient client,
        LiveVenueConnectionOptions options,
        LiveVenueConnectionOptions fallbackOptions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(fallbackOptions);

        // The caller's client is reused only when the fallback provider is not Alpaca and the
        // option check passes; otherwise a fresh client is built from the fallback options.
        if (!TradingVenueIds.IsAlpaca(TradingVenueIds.Normalize(fallbackOptions.ProviderId))
            && CanReuseMarketDataClient(options, fallbackOptions))
        {
            return (client, false);
        }

        var createdClient = LiveBrokerClientFactory.Create(fallbackOptions);
        // The factory may hand back the same instance, and in that case the caller's client must
        // not be disposed on failure or reported as owned.
        var isNewClient = !ReferenceEquals(createdClient, client);

        try
        {
            await createdClient.ConnectMarketDataAsync(cancellationToken).ConfigureAwait(false);

            if (createdClient is MassiveLiveBrokerClient massiveClient
                && !HasStreamingConnection(options))
            {
                await massiveClient.A(cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Only a client this method created is disposed before the exception is rethrown.
            if (isNewClient)
            {
                createdClient.Dispose();
            }

            throw;
        }

        return (createdClient, isNewClient);
    }

    private static async Task<ProtoOAExecutionEvent> AwaitExecutionEventAsync(
        Func<Task<ProtoOAExecutionEvent>> factory)
    {
        try
        {
            // Exceptions marked as exit-not-sent are rewrapped, and the type test in the filter
            // keeps an already wrapped exception from being wrapped again.
            return await factory().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not LiveBrokerExitNotSentException
            && LiveBrokerExceptionData.IsExitNotSent(exception))
        {
            throw LiveBrokerExitNotSentException.Because(exception, false);
        }
    }

    private static async Task ApplyProtectionResizePolicyAsync(
        bool suppressed,
        LiveVenueConnectionOptions options,
        PositionKey session,
        CancellationToken cancellationToken)
    {
        // Each early return leaves the broker setting unchanged: when suppressed, when no value is
        // configured, or when the session's client lacks the resize capability.
        if (suppressed)
        {
            return;
        }

        if (!options.ResizeProtectionAfterOutsideTrade.HasValue)
        {
            return;
        }

        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerProtectionResizePolicy>(
                session.BrokerClient,
                out var resizePolicy))
        {
            return;
        }

        await resizePolicy.SetResizeProtectionAfterOutsideTradeAsync(
            options.ResizeProtectionAfterOutsideTrade.Value,
            cancellationToken);
    }

    private static async Task<LiveSessionActionResponse> ExecuteSessionActionAsync(
        LiveSessionEntry session,
        LiveSessionActionRequest request,
        CancellationToken cancellationToken)
    {
        var context = new ActionContext();
        context.Session = session;
        context.Request = request;

        // Remote sessions and sessions whose token is already canceled are refused before the
        // parameters are read.
        if (context.Session.IsRemote || context.Session.Cts.IsCancellationRequested)
        {
            return CreateActionResponse(false, Localization.Messages.eKW(), ref context);
        }

        // A missing parameter dictionary or key gives a null mode, which matches none of the
        // branches below and is refused.
        var mode = context.Request.Parameters?
            .GetValueOrDefault(Localization.Messages.eKw())?
            .ToString();

        if (mode == Localization.Messages.akI())
        {
            if (IsActionBlocked(context.Session))
            {
                return CreateActionResponse(false, Localization.Messages.eKx(), ref context);
            }

            context.Session.IsRunning = true;
        }
        else if (mode == Localization.Messages.BhT())
        {
            context.Session.IsStopping = true;
        }
        else if (mode == Localization.Messages.eKX())
        {
            // This mode only clears the stopping flag and returns without touching linked
            // sessions.
            context.Session.IsStopping = false;
            return CreateActionResponse(true, null, ref context);
        }
        else
        {
            return CreateActionResponse(false, Localization.Messages.eKx(), ref context);
        }

        // Flags are set before linked sessions are awaited, so they stay set if a wait below times
        // out or is canceled.
        foreach (var linkedSession in GetLinkedSessions(context.Session))
        {
            var handle = new CommandHandle();
            // Continuations run asynchronously, so this method does not resume inline on the
            // thread that completes the handle.
            handle.Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            linkedSession.ManualCommandQueue.Enqueue(
                linkedSession.Cts.Token,
                handle.Run,
                handle.OnCanceled,
                handle.OnFaulted);

            // Linked sessions are handled one at a time, and each wait ends on completion, on
            // FleetRiskTimeout or on cancellation.
            await handle.Completion.Task.WaitAsync(FleetRiskTimeout, cancellationToken);
        }

        return CreateActionResponse(true, null, ref context);
    }
}
