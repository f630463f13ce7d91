/*
 * Binds event callbacks and background work to one connection of the client and runs the account
 * and application sign-in requests. Each handler holds the connection it was made for. It drops
 * input once the client's active connection has changed, so a replaced connection cannot reach
 * subscribers. Subscriber exceptions are logged rather than rethrown. SpotSubscription subscribes
 * to spots and then keeps the link alive until the lifetime token is cancelled. Its shared
 * counters are reset when it ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Trading;
using WELVORO.Core.Security;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private sealed partial class ExecutionEventHandler
    {
        /// <summary>
        /// Set after construction, as null! shows. Every dispatch compares ExpectedConnection with
        /// Client.activeConnection and returns early when they differ.
        /// </summary>
        public CTraderClient Client = null!;
        public ICTraderConnection ExpectedConnection = null!;
        /// <summary>The quote epoch this binding was made under; TryApplySpotEvent drops older ones.</summary>
        public long AccountId;

        /// <summary>
        /// When TryHandleMessage returns true, ReplaceHub is called for this same connection with
        /// the reason it gave. Whether the account is authorized is passed in as well.
        /// </summary>
        internal void DispatchMessage(ProtoMessage message) {
            if (Client.activeConnection != ExpectedConnection) {
                return;
            }

            if (Client.TryHandleMessage(message, Client.accountAuthorized, out var reason)) {
                Client.ReplaceHub(ExpectedConnection, reason);
            }
        }

        /// <summary>
        /// ApplySpotEvent runs for every event from the active connection, even one that
        /// TryApplySpotEvent then rejects. Only an accepted, merged result reaches the subscriber.
        /// </summary>
        internal void DispatchSpotEvent(ProtoOASpotEvent spotEvent) {
            if (Client.activeConnection != ExpectedConnection) {
                return;
            }

            Client.ApplySpotEvent(spotEvent);
            if (!Client.TryApplySpotEvent(spotEvent, AccountId, out var merged)) {
                return;
            }

            // A throwing subscriber is logged with the symbol id, so later spot events still get
            // dispatched.
            try {
                Client.spotEventHandler?.Invoke(Client, merged!);
            }
            catch (Exception ex) {
                Client.logger?.LogWarning(ex, "cTrader spot event subscriber failed for symbol {SymbolId}.", spotEvent.SymbolId);
            }
        }

        /// <summary>
        /// Unlike the message and spot paths, this also requires IsConnected to be true.
        /// </summary>
        internal void HandleExecutionEvent(ProtoOAExecutionEvent executionEvent) {
            if (!Client.IsConnected || Client.activeConnection != ExpectedConnection) {
                return;
            }

            // A missing or foreign account id sets connected to false and logs a critical entry.
            // Order-error subscribers then get a synthetic error carrying the configured account
            // id. The execution event itself is not forwarded.
            if (!executionEvent.HasCtidTraderAccountId || executionEvent.CtidTraderAccountId != Client.configuration.AccountId) {
                Client.connected = false;
                Client.logger?.LogCritical(Localization.StringTable.CachedString730(), executionEvent.CtidTraderAccountId, Client.configuration.AccountId);
                Client.orderErrorEventHandler?.Invoke(Client, new ProtoOAOrderErrorEvent
                {
                    CtidTraderAccountId = Client.configuration.AccountId,
                    ErrorCode = Localization.StringTable.CachedString731(),
                    Description = Localization.StringTable.CachedString732()
                });
                return;
            }

            try {
                Client.executionEventHandler?.Invoke(Client, executionEvent);
            }
            catch (Exception ex) {
                Client.logger?.LogWarning(ex, Localization.StringTable.CachedString733());
            }
        }

        /// <summary>
        /// This uses the same gate as execution events, so errors from a stale or disconnected
        /// connection are dropped.
        /// </summary>
        internal void HandleOrderError(ProtoOAOrderErrorEvent orderErrorEvent) {
            if (!Client.IsConnected || Client.activeConnection != ExpectedConnection) {
                return;
            }

            try {
                Client.orderErrorEventHandler?.Invoke(Client, orderErrorEvent);
            }
            catch (Exception ex) {
                Client.logger?.LogWarning(ex, Localization.StringTable.CachedString734());
            }
        }
    }

    private sealed class SpotSubscription
    {
        public CTraderClient Owner = null!;
        public long[] SubscriptionIds = null!;
        public bool ReplaceExisting;
        public long ExpectedSubscriptionId;

        /// <summary>
        /// reentrancyFlag is cleared first. The spot subscription and the keep-alive loop then run
        /// in sequence under the same lifetime token.
        /// </summary>
        internal async Task RunSpotSubscriptionAsync() {
            Owner.reentrancyFlag.Value = false;
            try {
                // Cancellation after the lifetime is cancelled, and disposal while closing, are
                // swallowed silently. Any other failure is logged with the account id and the
                // joined subscription ids.
                try {
                    await Owner.SubscribeSpotsCore(SubscriptionIds, ReplaceExisting, SpotSubscribeMode.Replay, Owner.lifetimeSource.Token);
                    Owner.logger?.LogInformation(Localization.StringTable.CachedString937(), SubscriptionIds.Length, Owner.configuration.AccountId);
                    await Owner.RunKeepAliveAsync(Owner.lifetimeSource.Token);
                }
                catch (OperationCanceledException) when (Owner.lifetimeSource.IsCancellationRequested) {
                }
                catch (ObjectDisposedException) when (Owner.isClosing) {
                }
                catch (Exception ex) {
                    Owner.logger?.LogWarning(ex, Localization.StringTable.CachedString938(), Owner.configuration.AccountId, string.Join(Localization.StringTable.LoadString654(), SubscriptionIds));
                }
            }
            finally {
                // lastRequestTicks is cleared only if it still equals ExpectedSubscriptionId. For
                // example, if it holds 42 and 42 is expected, it becomes 0. If another run has
                // since stored 43, it is kept. failedConnectAttempts is zeroed whatever the
                // outcome.
                Interlocked.CompareExchange(ref Owner.lastRequestTicks, 0L, ExpectedSubscriptionId);
                Interlocked.Exchange(ref Owner.failedConnectAttempts, 0);
            }
        }
    }

    private sealed class ConnectionContext
    {
        public CTraderClient Client = null!;
        public ICTraderConnection Endpoint = null!;

        /// <summary>
        /// Passes the endpoint this context was created for along with the exception.
        /// </summary>
        internal void ForwardError(Exception exception) {
            Client.HandleTransportFault(Endpoint, exception);
        }
    }

    /// <summary>
    /// The registry entry is cleared and accountAuthorized is set only after SendAsync completes.
    /// If the request throws, both stay unchanged.
    /// </summary>
    private async Task AuthorizeAccountAsync(string accessToken, CancellationToken cancellationToken) {
        var request = new ProtoOAAccountAuthReq
        {
            CtidTraderAccountId = configuration.AccountId,
            AccessToken = accessToken
        };
        await SendAsync<ProtoOAAccountAuthRes>(request, ProtoOAPayloadType.ProtoOaAccountAuthReq, cancellationToken, 30, 2);
        CTraderSignInRegistry.Clear(registryKey);
        accountAuthorized = true;
        logger?.LogInformation(Localization.StringTable.CachedString735(), configuration.AccountId);
    }

    /// <summary>
    /// A null connection, or one not authenticated on connect, falls through and sends the client
    /// id and secret.
    /// </summary>
    private async Task AuthorizeApplicationAsync(CancellationToken cancellationToken) {
        ICTraderConnection? connection = activeConnection;
        if (connection != null && connection.ApplicationAuthenticatedOnConnect) {
            applicationAuthenticated = true;
            logger?.LogDebug(Localization.StringTable.CachedString736());
            return;
        }

        var request = new ProtoOAApplicationAuthReq
        {
            ClientId = configuration.ClientId,
            ClientSecret = configuration.ClientSecret
        };
        await SendAsync<ProtoOAApplicationAuthRes>(request, ProtoOAPayloadType.ProtoOaApplicationAuthReq, cancellationToken, 30, 2);
        applicationAuthenticated = true;
        logger?.LogDebug(Localization.StringTable.CachedString737());
    }

    /// <summary>
    /// A lazy iterator yielding a single path, registryKey under the state directory.
    /// GetStateDirectory runs only when the sequence is enumerated.
    /// </summary>
    private IEnumerable<string> GetCredentialFileCandidates() {
        string stateDirectory = CTraderApplicationCredentials.GetStateDirectory();
        yield return Path.Combine(stateDirectory, registryKey);
    }
}
