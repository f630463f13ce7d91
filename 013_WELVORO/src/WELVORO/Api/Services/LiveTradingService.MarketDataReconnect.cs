/*
 * Supports market-data recovery for live sessions in three ways: waiting out a reconnect backoff
 * that a restart signal can cut short, adding a spot subscription for a position's symbol on a
 * shared broker connection, and removing a session's trade-print subscription. Spot subscription
 * state lives on the shared broker entry found by the session's SharedBrokerKey, so sessions that
 * share a connection share it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using Backtesting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private async Task ReconnectMarketDataBackoffAsync(
        LiveSessionEntry session,
        CancellationToken publicationToken,
        TimeSpan delay)
    {
        // Uses the execution owner when there is one, so the gate and restart signal come from the
        // owner.
        session = session.ExecutionOwner ?? session;

        Task restartSignal;
        lock (session.MarketDataRecoveryGate)
        {
            // The signal is read under the gate, and completing it ends the wait before the delay
            // runs out.
            restartSignal = session.MarketDataRecoveryRestartSignal.Task;
        }

        var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(publicationToken);
        try
        {
            await Task.WhenAny(Task.Delay(delay, linkedCancellation.Token), restartSignal).ConfigureAwait(false);
            // Stops the unfinished delay once either task wins. A restart signal just returns, and
            // only cancellation of publicationToken throws.
            linkedCancellation.Cancel();
            publicationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            linkedCancellation.Dispose();
        }
    }

    private async Task EnsurePositionSpotSubscriptionAsync(
        LiveSessionEntry session,
        long symbolId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey) || symbolId <= 0)
            return;

        if (!sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var state))
            return;

        // The gate keeps the check and the subscribe together, so the same symbol is not
        // subscribed twice.
        await state.PositionSpotSubscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (state.PositionSpotSymbolIds.Contains(symbolId))
                return;

            var spotRequest = new BrokerSessionKey
            {
                SessionId = IdentifierGenerator.CreateGuid(),
                ConnectionKey = state.Key,
                SymbolId = symbolId,
                Symbol = symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Client = state.BrokerClient,
                IsSharedConnection = true
            };
            var connection = await brokerGateway.SubscribeSpotAsync(spotRequest, cancellationToken).ConfigureAwait(false);
            // An inactive connection is not recorded, so a later call tries again.
            if (!connection.IsActive)
                return;

            state.PositionSpotSymbolIds.Add(symbolId);
        }
        finally
        {
            state.PositionSpotSubscriptionGate.Release();
        }
    }

    private async Task UnsubscribeTradePrintsAsync(LiveSessionEntry session)
    {
        var subscription = session.TradeCandles;
        if (subscription == null)
            return;

        // The handler is detached first, so no prints come in while the state is cleared.
        if (subscription.Handler != null)
            subscription.Stream.TradePrintsReceived -= subscription.Handler;

        long[] subscribedSymbolIds;
        lock (session.MarketDataProcessingGate)
        {
            // Copies the symbols under the lock, and the awaited unsubscribes run outside it.
            subscribedSymbolIds = subscription.SubscribedSymbolIds.ToArray();
            subscription.SubscribedSymbolIds.Clear();
            subscription.Held.Clear();
            subscription.UnopenedMinute = null;
        }
        foreach (var symbolId in subscribedSymbolIds)
        {
            // A failed unsubscribe is logged and the loop goes on with the remaining symbols.
            try { await subscription.Stream.UnsubscribeTradePrintsAsync(symbolId).ConfigureAwait(false); }
            catch (Exception ex) { Logger.LogDebug(ex, "Failed to unsubscribe trade prints for {MarketSymbolId} on {SessionId}", symbolId, session.Id); }
        }
    }
}
