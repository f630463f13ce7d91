using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using App.Trading;
using Google.Protobuf;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

/// <summary>
/// Reactive wrapper around the cTrader Open API client that
/// handles authentication, reconnection and typed request helpers.
/// </summary>
public sealed partial class CTraderClient : IDisposable
{
    /// <summary>
    /// Maps a request payload type to the payload type of the response it expects.
    /// Returns null if the payload type has no known response.
    /// </summary>
    private static uint? ToErrorCode(ProtoOAPayloadType payloadType)
    {
        // Five order requests all map to ProtoOaExecutionEvent, so the expected payload type alone
        // cannot tell which of them an execution event answers.
        return payloadType switch
        {
            // Application Auth
            ProtoOAPayloadType.ProtoOaApplicationAuthReq => (uint)ProtoOAPayloadType.ProtoOaApplicationAuthRes,
            // Trader Auth
            ProtoOAPayloadType.ProtoOaAccountAuthReq   => (uint)ProtoOAPayloadType.ProtoOaAccountAuthRes,
            // Order requests resolve through execution events
            ProtoOAPayloadType.ProtoOaNewOrderReq  => (uint)ProtoOAPayloadType.ProtoOaExecutionEvent,
            ProtoOAPayloadType.ProtoOaCancelOrderReq => (uint)ProtoOAPayloadType.ProtoOaExecutionEvent,
            ProtoOAPayloadType.ProtoOaAmendOrderReq => (uint)ProtoOAPayloadType.ProtoOaExecutionEvent,
            ProtoOAPayloadType.ProtoOaAmendPositionSltpReq => (uint)ProtoOAPayloadType.ProtoOaExecutionEvent,
            ProtoOAPayloadType.ProtoOaClosePositionReq => (uint)ProtoOAPayloadType.ProtoOaExecutionEvent,
            // Assets
            ProtoOAPayloadType.ProtoOaAssetListReq    => (uint)ProtoOAPayloadType.ProtoOaAssetListRes,
            // Symbols
            ProtoOAPayloadType.ProtoOaSymbolsListReq  => (uint)ProtoOAPayloadType.ProtoOaSymbolsListRes,
            ProtoOAPayloadType.ProtoOaSymbolByIdReq   => (uint)ProtoOAPayloadType.ProtoOaSymbolByIdRes,
            // Trader
            ProtoOAPayloadType.ProtoOaTraderReq => (uint)ProtoOAPayloadType.ProtoOaTraderRes,
            // Reconcile
            ProtoOAPayloadType.ProtoOaReconcileReq    => (uint)ProtoOAPayloadType.ProtoOaReconcileRes,
            // Spots
            ProtoOAPayloadType.ProtoOaSubscribeSpotsReq   => (uint)ProtoOAPayloadType.ProtoOaSubscribeSpotsRes,
            ProtoOAPayloadType.ProtoOaUnsubscribeSpotsReq => (uint)ProtoOAPayloadType.ProtoOaUnsubscribeSpotsRes,
            // Deals
            ProtoOAPayloadType.ProtoOaDealListReq => (uint)ProtoOAPayloadType.ProtoOaDealListRes,
            // Trendbars
            ProtoOAPayloadType.ProtoOaGetTrendbarsReq => (uint)ProtoOAPayloadType.ProtoOaGetTrendbarsRes,
            // Cash flow
            ProtoOAPayloadType.ProtoOaCashFlowHistoryListReq => (uint)ProtoOAPayloadType.ProtoOaCashFlowHistoryListRes,
            // Tick data
            ProtoOAPayloadType.ProtoOaGetTickdataReq => (uint)ProtoOAPayloadType.ProtoOaGetTickdataRes,
            // Account List
            ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenReq => (uint)ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenRes,
            // Asset classes
            ProtoOAPayloadType.ProtoOaAssetClassListReq => (uint)ProtoOAPayloadType.ProtoOaAssetClassListRes,
            // Symbol categories
            ProtoOAPayloadType.ProtoOaSymbolCategoryReq => (uint)ProtoOAPayloadType.ProtoOaSymbolCategoryRes,
            // Refresh token
            ProtoOAPayloadType.ProtoOaRefreshTokenReq => (uint)ProtoOAPayloadType.ProtoOaRefreshTokenRes,
            // Orders
            ProtoOAPayloadType.ProtoOaOrderListReq => (uint)ProtoOAPayloadType.ProtoOaOrderListRes,
            // Unrealized PnL
            ProtoOAPayloadType.ProtoOaGetPositionUnrealizedPnlReq => (uint)ProtoOAPayloadType.ProtoOaGetPositionUnrealizedPnlRes,
            _ => null
        };
    }

    /// <summary>
    /// Returns <c>false</c> for the authentication-related requests
    /// (application auth, account list and token refresh); <c>true</c> otherwise.
    /// </summary>
    private static bool IsTransientError(ProtoOAPayloadType payloadType)
        => payloadType != ProtoOAPayloadType.ProtoOaApplicationAuthReq
           && payloadType != ProtoOAPayloadType.ProtoOaGetAccountsByAccessTokenReq
           && payloadType != ProtoOAPayloadType.ProtoOaRefreshTokenReq;

    /// <summary>
    /// Forces a reconnect of the current session.
    /// </summary>
    public Task ForceReconnectAsync(CancellationToken cancellationToken = default)
    {
        // true reconnects even when the session is connected. The other overload passes false.
        return ConnectCoreAsync(cancellationToken, true);
    }

    /// <summary>
    /// Opens the session: connects, then authorizes the application and the account.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default) => ConnectCoreAsync(cancellationToken, false);

    /// <summary>
    /// Reconnects only when the current session is not connected.
    /// </summary>
    public Task ReconnectIfDisconnectedAsync(CancellationToken cancellationToken = default)
    {
        return ConnectCoreAsync(cancellationToken, false);
    }

    /// <summary>
    /// Notifies market-data fault listeners, provided there are active subscriptions.
    /// A listener that throws is logged and does not stop the others.
    /// </summary>
    private void RaiseMarketDataFault()
    {
        // The lock covers only the count check. Listeners run without holding subscriptionLock.
        lock (subscriptionLock)
        {
            if (activeSubscriptions.Count == 0)
            {
                return;
            }
        }

        var fault = new LiveBrokerMarketDataFault
        {
            Code = StringTable.LoadString405(),
            Description = StringTable.LoadString406(),
            OccurredAtUtc = DateTime.UtcNow
        };

        // The delegate is copied once, so a listener removed concurrently cannot null it between
        // the check and the loop.
        var handlers = marketDataFaultHandler;
        if (handlers is null)
        {
            return;
        }

        foreach (EventHandler<LiveBrokerMarketDataFault> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, fault);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, StringTable.LoadString407());
            }
        }
    }

    /// <summary>
    /// Replaces the message, spot, execution and order-error subscriptions
    /// with ones bound to the active connection.
    /// </summary>
    private void SubscribeToHub()
    {
        var handler = new ExecutionEventHandler();
        handler.Client = this;

        if (activeConnection is null)
        {
            return;
        }

        // Old subscriptions are disposed before new ones attach, so messages from the previous
        // connection are no longer dispatched. heartbeatTimer holds the spot-event subscription.
        heartbeatTimer?.Dispose();
        executionSubscription?.Dispose();
        executionSubscriptionHandle?.Dispose();
        messageSubscription?.Dispose();

        // Quotes are cleared and the counter is bumped under one lock, so no reader sees the new
        // value with old quotes. ReplaceHub bumps the same counter, so each binding or loss yields
        // a distinct AccountId.
        lock (quotesLock)
        {
            latestQuotes.Clear();
            handler.AccountId = ++nextClientMessageId;
        }

        // The generation bump and the quote reset happen before activeHub is published with
        // release semantics. A reader that sees the new hub therefore also sees those writes.
        Interlocked.Increment(ref hubGeneration);
        Volatile.Write(ref activeHub, activeConnection);
        handler.ExpectedConnection = activeConnection;

        // Only the raw message stream is given an error callback. The typed streams below have
        // none.
        messageSubscription = handler.ExpectedConnection.ObserveMessages<ProtoMessage>()
            .Subscribe(handler.DispatchMessage, static _ => { });
        heartbeatTimer = activeConnection.ObserveMessages<ProtoOASpotEvent>()
            .Subscribe(handler.DispatchSpotEvent);
        executionSubscription = activeConnection.ObserveMessages<ProtoOAExecutionEvent>()
            .Subscribe(handler.HandleExecutionEvent);
        executionSubscriptionHandle = activeConnection.ObserveMessages<ProtoOAOrderErrorEvent>()
            .Subscribe(handler.HandleOrderError);
        // This runs after all handlers are attached, so spot responses from the resubscribe reach
        // the new subscriptions.
        ScheduleResubscribe();
    }

    /// <summary>
    /// Recognises events that end the session: token invalidation and account
    /// disconnect for the configured account (only when <paramref name="accountScoped"/>),
    /// and client disconnect. A malformed payload also counts as session-ending.
    /// </summary>
    private bool TryHandleMessage(ProtoMessage message, bool accountScoped, out string reason)
    {
        // reason stays empty whenever false is returned.
        reason = string.Empty;
        try
        {
            // The payload type is an unsigned field and is cast through int to reach the enum.
            var payloadType = (ProtoOAPayloadType)(int)message.PayloadType;

            if (payloadType == ProtoOAPayloadType.ProtoOaAccountsTokenInvalidatedEvent)
            {
                // Token-invalidation events are ignored on connections that are not
                // account-scoped.
                if (!accountScoped)
                {
                    return false;
                }

                var invalidated = ProtoOAAccountsTokenInvalidatedEvent.Parser.ParseFrom(message.Payload);
                // One invalidation event can list several accounts. It ends the session only when
                // the configured account is among them.
                if (!invalidated.CtidTraderAccountIds.Contains(configuration.AccountId))
                {
                    return false;
                }

                reason = StringTable.LoadString410();
                return true;
            }

            if (payloadType == ProtoOAPayloadType.ProtoOaClientDisconnectEvent)
            {
                // The parsed value is discarded. Parsing only validates the payload, and a
                // malformed one throws and is reported through the catch below as session-ending.
                ProtoOAClientDisconnectEvent.Parser.ParseFrom(message.Payload);
                reason = StringTable.LoadString408();
                return true;
            }

            if (payloadType == ProtoOAPayloadType.ProtoOaAccountDisconnectEvent)
            {
                if (!accountScoped)
                {
                    return false;
                }

                var disconnected = ProtoOAAccountDisconnectEvent.Parser.ParseFrom(message.Payload);
                if (disconnected.CtidTraderAccountId != configuration.AccountId)
                {
                    return false;
                }

                reason = StringTable.LoadString409();
                return true;
            }

            return false;
        }
        catch (InvalidProtocolBufferException)
        {
            reason = StringTable.LoadString411();
            return true;
        }
    }

    /// <summary>
    /// Marks the given connection as lost when it is still the active one,
    /// clears the cached quotes and reports the loss.
    /// </summary>
    private void ReplaceHub(ICTraderConnection connection, string reason)
    {
        // Late events from a superseded connection, or any event while closing, must not tear down
        // the current session.
        if (isClosing || !ReferenceEquals(activeConnection, connection))
        {
            return;
        }

        connected = false;
        accountAuthorized = false;

        lock (quotesLock)
        {
            latestQuotes.Clear();
            nextClientMessageId++;
        }

        // activeConnection and activeHub can differ when this connection was never bound by
        // SubscribeToHub. The flags and quotes are still reset, but the loss is reported only for
        // a bound hub.
        if (ReferenceEquals(Volatile.Read(ref activeHub), connection))
        {
            RaiseTransportLost(connection, reason, null);
        }
    }
}
