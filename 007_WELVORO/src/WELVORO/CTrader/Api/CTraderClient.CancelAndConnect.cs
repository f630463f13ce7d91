/*
 * Provides three private async steps of the cTrader client: cancelling an order, re-probing the
 * spot subscription of one tracked symbol, and opening a transport connection to a host.
 * Cancelling awaits RunAsync before sending and logs both the request and the execution event it
 * gets back. Connecting registers fault handling before the connection attempt and returns only a
 * connected instance.
 */
using System.Collections.Concurrent;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using App.Trading;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using OpenAPI.Net.Helpers;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    private async Task<ProtoOAExecutionEvent> ExecuteCancelAsync(long orderId, CancellationToken ct)
    {
        await RunAsync(ct);
        var req = new ProtoOACancelOrderReq { CtidTraderAccountId = configuration.AccountId, OrderId = orderId };
        logger?.LogWarning(Localization.StringTable.CachedString738(), configuration.AccountId, orderId);
        var response = await SendAsync<ProtoOAExecutionEvent>(req, ProtoOAPayloadType.ProtoOaCancelOrderReq, ct, 5, 1);
        // The null-conditional on Order means an event with no order logs a null id instead of
        // throwing.
        logger?.LogWarning(Localization.StringTable.CachedString739(), configuration.AccountId, response.ExecutionType, response.Order?.OrderId, FormatPayload(response));
        return response;
    }

    private async Task<LiveBrokerSpotSubscriptionState> EnsureSpotSubscribedAsync(long symbolId, CancellationToken ct)
    {
        bool pendingChanges;
        // The tracked set and the pending flag are read together under the lock, while the network
        // call runs outside it.
        lock (subscriptionLock)
        {
            // Untracked symbols return NotTracked before the connection check, so they never throw
            // here.
            if (!activeSubscriptions.Contains(symbolId))
                return LiveBrokerSpotSubscriptionState.NotTracked;
            pendingChanges = hasPendingChanges;
        }
        if (!IsConnected)
            throw new CTraderTransportDisconnectedException("SUBSCRIBE_SPOTS precondition failed: transport is disconnected.");
        var subscribed = await SubscribeSpotsCore([symbolId], pendingChanges, SpotSubscribeMode.Probe, ct);
        // Any returned symbol counts as confirmation; an empty result leaves it untracked.
        return subscribed.Count > 0
            ? LiveBrokerSpotSubscriptionState.Confirmed
            : LiveBrokerSpotSubscriptionState.NotTracked;
    }

    private async Task<ICTraderConnection> ConnectAsync2(string host, CancellationToken ct)
    {
        // The version is bumped before the cancellation check, so even a cancelled call changes
        // cacheVersion.
        Interlocked.Increment(ref cacheVersion);
        ct.ThrowIfCancellationRequested();
        var connection = transportClientFactory.Schedule(host, ResolvePort(), ApiInfo.ConnectionTimeout);
        // Registering before ConnectAsync means faults raised during the attempt still reach
        // HandleTransportFault with this connection.
        connection.SubscribeErrors(ex => HandleTransportFault(connection, ex));
        try
        {
            await connection.ConnectAsync(ct);
        }
        catch
        {
            // A failed or cancelled attempt disposes the connection and rethrows the original
            // exception.
            connection.Dispose();
            throw;
        }
        return connection;
    }
}
