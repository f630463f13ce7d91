/*
 * Keeps a remote session in warm standby by retrying until cancelled, resets simulated broker
 * state for historical venues, fills a gap in a session's manual chart history, and picks the time
 * through which trade history is seeded. The retry loop and the bridge step use a session's
 * `RunningOn`, `RemoteSessionId` and `ManualChartHistoryBridgeThroughUtc`, and each method logs
 * failures rather than throwing them, except on cancellation.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Massive;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Each pass builds a new worker client and awaits `MoveToWarmStandbyAsync`. A normal return is
    /// also followed by the 2-second wait and another attempt, so only cancellation ends the loop.
    /// </summary>
    private async Task RetryRemoteSessionAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        RemoteSessionContext context = new RemoteSessionContext { Owner = this, Session = session };
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using RemoteWorkerClient remoteWorkerClient = RemoteWorkerClientFactory.CreateClientForSafetyOrCleanup(context.Session.RunningOn, true);
                if (remoteWorkerClient == null)
                {
                    throw new InvalidOperationException(Messages.ErrorText.FC() + context.Session.RunningOn + Messages.ErrorText.eTA());
                }

                await remoteWorkerClient.MoveToWarmStandbyAsync(context.Session.RemoteSessionId, context.Session.Id, context.TransformSubscriptionPayload, context.ForwardFrameAsync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Logger.LogWarning(ex, Messages.ErrorText.eTa(), context.Session.RunningOn, context.Session.Id);
            }

            await Task.Delay(TimeSpan.FromSeconds(2L), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async Task ResetBrokerSimulationStateAsync(LiveVenueConnectionOptions options, ILiveBrokerClient? broker, CancellationToken cancellationToken)
    {
        // Non-historical venues have no simulation state, so nothing is reset.
        if (!IsHistoricalVenue(options))
        {
            return;
        }

        // A caller-supplied broker is reset as is, without calling `ConnectAsync`; otherwise a
        // temporary client is created, connected and then disposed.
        if (broker != null)
        {
            await broker.ResetSimulationStateAsync(cancellationToken);
            return;
        }

        using ILiveBrokerClient ownedBroker = LiveBrokerClientFactory.Create(options);
        await ownedBroker.ConnectAsync(cancellationToken);
        await ownedBroker.ResetSimulationStateAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the time through which chart history is covered: the bridge window's end on success,
    /// otherwise the resolved cursor.
    /// </summary>
    private async Task<DateTime> BridgeManualChartHistoryAsync(LiveSessionEntry target, DateTime cutoff, ILiveBrokerClient broker, CancellationToken cancellationToken)
    {
        DateTime? bridgedThroughUtc = target.ManualChartHistoryBridgeThroughUtc;
        DateTime cursor = ResolveBridgeCursor(bridgedThroughUtc, cutoff);
        // There is nothing to bridge when no earlier bridge time exists or the cursor has already
        // reached the cutoff.
        if (!bridgedThroughUtc.HasValue || !(cursor < cutoff))
        {
            return cursor;
        }

        DateTime windowStart = AlignTime(bridgedThroughUtc.Value).AddMinutes(1d);
        DateTime? windowEnd = ResolveBridgeWindowEnd(windowStart, cutoff);
        if (!windowEnd.HasValue)
        {
            return cursor;
        }

        try
        {
            // The upper bound is one millisecond before `windowEnd`, so the window is half-open:
            // [start, end).
            bool bridged = await TryBridgeChartHistoryAsync(target, broker, windowStart, windowEnd.Value.AddMilliseconds(-1d), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (!bridged)
            {
                Logger.LogWarning(Messages.ErrorText.etn(), target.Id, bridgedThroughUtc.Value, windowStart, windowEnd.Value, target.Resolution);
                return cursor;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            Logger.LogWarning(ex, Messages.ErrorText.etO(), target.Id, bridgedThroughUtc.Value);
            return cursor;
        }

        Logger.LogInformation(Messages.ErrorText.eto(), target.Id, bridgedThroughUtc.Value, windowStart, windowEnd.Value, windowEnd.Value);
        return windowEnd.Value;
    }

    private static async Task<DateTime> ResolveTradeHistorySeedThroughAsync(LiveSessionEntry target, MarketDataSubscription source, CancellationToken cancellationToken)
    {
        DateTime now = GetSessionUtcNow(target);
        if (source.Stream.UsesTradeHistoryCoverageClock)
        {
            return source.Stream.GetTradeHistorySeedThroughUtc(now);
        }

        // For example, with a clock of 12:00:00 and `SubscribedThroughUtc` 12:00:03, this waits
        // 3.001 s and returns 12:00:03. If the clock is later, it waits 1 ms and returns the
        // clock.
        DateTime clock = MassiveLiveBrokerClient.C(now);
        DateTime seedThroughUtc = clock > source.SubscribedThroughUtc ? clock : source.SubscribedThroughUtc;
        await Task.Delay(seedThroughUtc - clock + TimeSpan.FromMilliseconds(1L), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return seedThroughUtc;
    }
}
