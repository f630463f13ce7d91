/*
 * These members tear down a session's minute-bar subscription and wait on its market data.
 * Stopping detaches the session's event handlers, completes its bar channel and unsubscribes the
 * symbol. Shared-client subscriptions are tracked in subscriptionIndex under shutdownGate, so a
 * symbol is unsubscribed only when its last session leaves. The recovery wait polls every 250 ms
 * while a wait reason is reported. The first-quote wait polls every 50 ms until prices appear, the
 * session stops running or the deadline passes.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services;

/// <summary>Manages live broker sessions that reuse the existing trading core primitives.</summary>
public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private async Task StopMinuteBarStreamAsync(LiveSessionEntry session)
    {
        var stream = session.MarketDataClient as ILiveBrokerMinuteBarStream;
        var continuitySource = session.MarketDataClient as ILiveBrokerMarketDataContinuitySource;
        // Handlers are detached before the channel is completed; TryComplete returns false rather
        // than throwing when the writer is already completed.
        if (stream != null && session.MinuteBarHandler != null)
        {
            stream.MinuteBarReceived -= session.MinuteBarHandler;
        }

        if (continuitySource != null && session.MarketDataFaultHandler != null)
        {
            continuitySource.MarketDataStreamFaulted -= session.MarketDataFaultHandler;
        }

        session.MinuteBarChannel?.Writer.TryComplete();
        // A second call finds MinuteBarSubscriptionActive false and returns here, so only the
        // handler removal and channel completion repeat.
        if (!session.MinuteBarSubscriptionActive || stream == null || session.SymbolId <= 0)
        {
            return;
        }

        try
        {
            try
            {
                // The index maps subscription key to symbol id to session ids. Removing this
                // session, and unsubscribing only when the id set becomes empty, leaves other
                // sessions on the same symbol subscribed; empty inner maps are pruned.
                if (session.MinuteBarSubscriptionUsesSharedClient)
                {
                    await shutdownGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        if (session.MinuteBarSubscriptionKey != null &&
                            subscriptionIndex.TryGetValue(session.MinuteBarSubscriptionKey, out var sessionsBySymbol) &&
                            sessionsBySymbol.TryGetValue(session.SymbolId, out var sessionIds))
                        {
                            sessionIds.Remove(session.Id);
                            if (sessionIds.Count == 0)
                            {
                                sessionsBySymbol.Remove(session.SymbolId);
                                if (sessionsBySymbol.Count == 0)
                                {
                                    subscriptionIndex.Remove(session.MinuteBarSubscriptionKey);
                                }

                                // The unsubscribe runs inside the gate, after the index entries
                                // for the symbol have been removed.
                                await stream.UnsubscribeMinuteBarsAsync(new ListWrappers.SingleItemList<long>(session.SymbolId), default).ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        shutdownGate.Release();
                    }
                }
                else
                {
                    await stream.UnsubscribeMinuteBarsAsync(new ListWrappers.SingleItemList<long>(session.SymbolId), default).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Unsubscribe failures are logged with the session id and not rethrown, so
                // stopping still completes.
                Logger.LogWarning(ex, Messages.ErrorText.eYR(), session.Id);
            }
        }
        finally
        {
            // Cleared even when unsubscribing failed, so a later call does not try again.
            session.MinuteBarSubscriptionActive = false;
        }
    }

    private async Task WaitForMarketDataRecoveryAsync(IReadOnlyCollection<LiveSessionEntry> sessions, LiveSessionEntry session, CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends only when trr returns null or an exception, such as cancellation,
            // escapes an awaited call.
            while (true)
            {
                var waitReason = trr(sessions, session);
                if (waitReason == null)
                {
                    break;
                }

                aa(session);
                // The message and warning are set once per wait, from the first reason seen;
                // later, different reasons do not replace it.
                if (session.MarketDataRecoveryWaitReason == null)
                {
                    session.MarketDataRecoveryWaitReason = Messages.ErrorText.eyj() + waitReason + Messages.ErrorText.eyK();
                    Logger.LogWarning(Messages.ErrorText.eyk(), session.Id, session.Symbol, waitReason);
                }

                await A(session, TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleared on every exit, including cancellation.
            session.MarketDataRecoveryWaitReason = null;
        }
    }

    private static async Task WaitForFirstQuoteAsync(LiveSessionEntry session, CancellationToken cancellationToken)
    {
        // A quote counts as present when both bid and ask are positive or the last price is
        // positive. For example, bid 1.1, ask 0 and last 0 keeps waiting.
        if ((session.ChartSession.LastBid > 0m && session.ChartSession.LastAsk > 0m) || session.ChartSession.LastPrice > 0m)
        {
            return;
        }

        var deadline = DateTime.UtcNow + CacheExpiry;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both this exit and reaching the deadline return without throwing, so callers cannot
            // tell from the result whether a quote arrived.
            if (session.Status != LiveSessionStatus.Running)
            {
                return;
            }

            if ((session.ChartSession.LastBid > 0m && session.ChartSession.LastAsk > 0m) || session.ChartSession.LastPrice > 0m)
            {
                return;
            }

            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }
}
