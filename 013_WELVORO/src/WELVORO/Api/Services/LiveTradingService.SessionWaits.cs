/*
 * Waits on live trading sessions held in the shared sessions dictionary. One helper polls until a
 * session reaches Running or ends. Another puts a time limit on a session's background task. A
 * third blocks until the broker's market-data transport reconnects, recording a wait reason while
 * it waits.
 */
using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
{
    /// <summary>
    /// Polls every 50 ms until AccountRefreshInterval has elapsed. Returns the session with a null
    /// message once it is Running, otherwise null with a message.
    /// </summary>
    private async Task<(LiveSessionEntry?, string?)> WaitForRunningSessionAsync(
        string sessionId,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + AccountRefreshInterval;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!sessions.TryGetValue(sessionId, out var session))
            {
                return (null, Messages.ErrorText.eyN());
            }

            if (session.Status == LiveSessionStatus.Running)
            {
                return (session, null);
            }

            if (session.Status is LiveSessionStatus.Stopped or LiveSessionStatus.Failed)
            {
                // The message comes from the session's own error first, then the last broker
                // error, then generic text that names the status.
                return (null, session.Error
                    ?? session.LastBrokerError
                    ?? $"{Messages.ErrorText.eyn()}{session.Status}{Messages.ErrorText.Bc()}");
            }

            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }

        // After the deadline, any stored errors are reported ahead of the generic timeout text.
        return sessions.TryGetValue(sessionId, out var lastSession)
            ? (null, lastSession.Error ?? lastSession.LastBrokerError ?? Messages.ErrorText.eyO())
            : (null, Messages.ErrorText.eyO());
    }

    public async Task WaitForBackgroundTaskAsync(string sessionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId, Messages.ErrorText.aal());
        // An unknown session, or one with no background task, returns at once without waiting.
        if (!sessions.TryGetValue(sessionId, out var session) || session.BackgroundTask is null)
        {
            return;
        }

        // WaitAsync throws a TimeoutException after 30 seconds, but that only ends this wait; the
        // background task itself keeps running.
        await session.BackgroundTask
            .WaitAsync(TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task WaitForMarketDataTransportAsync(
        LiveSessionEntry session,
        ILiveBrokerTransportHealthSource transportHealth,
        CancellationToken cancellationToken)
    {
        try
        {
            // ThrowIfSessionStopping is called on each 250 ms pass, so stopping the session can
            // end the wait.
            while (!transportHealth.GetTransportHealth().IsConnected)
            {
                ThrowIfSessionStopping(session);
                // Setting the reason only on the first pass means the warning is logged once per
                // outage, not on every poll.
                if (session.MarketDataRecoveryWaitReason is null)
                {
                    session.MarketDataRecoveryWaitReason = Messages.ErrorText.eyr();
                    Logger.LogWarning(Messages.ErrorText.eyS(), session.Id, session.Symbol);
                }

                await DelayForSessionAsync(session, TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Clears the reason whether the transport reconnects, the wait is cancelled or an
            // exception is thrown.
            session.MarketDataRecoveryWaitReason = null;
        }
    }
}
