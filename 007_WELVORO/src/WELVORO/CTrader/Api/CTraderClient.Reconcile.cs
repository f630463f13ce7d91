/*
 * Requests an account reconcile from cTrader and sets up the authorized connection that requests
 * go over. ReconcileAsync awaits RunAsync first, then sends the reconcile request for the
 * configured account. ConnectCoreAsync lets one connect run at a time through disposeGate, swaps
 * in a new connection, and authorizes the application and then the account before marking the
 * client connected.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

/// <summary>
/// High-level cTrader Open API WSS client.
/// Manages connection, application + account authentication, message routing, and event dispatch.
/// </summary>
public sealed partial class CTraderClient : IDisposable
{
    public async Task<ProtoOAReconcileRes> ReconcileAsync(CancellationToken ct = default)
    {
        await RunAsync(ct);

        var req = new ProtoOAReconcileReq { CtidTraderAccountId = configuration.AccountId };
        var res = await SendAsync<ProtoOAReconcileRes>(
            req, ProtoOAPayloadType.ProtoOaReconcileReq, ct, 15, 3);

        return res;
    }

    private async Task ConnectCoreAsync(CancellationToken ct, bool retrying)
    {
        ObjectDisposedException.ThrowIf(isClosing, this);
        await disposeGate.WaitAsync(ct);
        try
        {
            // Checked again after the wait, so a close that began while this call was queued stops
            // it.
            ObjectDisposedException.ThrowIf(isClosing, this);
            // A retry reconnects even when IsConnected is true.
            if (!retrying && IsConnected)
                return;

            accountAuthorized = false;
            connected = false;
            var host = ResolveHost();
            var port = ResolvePort();
            logger?.LogInformation(Localization.StringTable.CachedString820(), host, port);

            var connection = await ConnectAsync2(host, ct);
            // The previous connection, returned by Exchange, is disposed once the new one is
            // stored.
            Interlocked.Exchange(ref activeConnection, connection)?.Dispose();
            logger?.LogDebug(Localization.StringTable.CachedString821());

            reentrancyFlag.Value = true;
            try
            {
                await AuthorizeApplicationAsync(ct);
                await AuthorizeAccountAsync(configuration.AccessToken, ct);
                logger?.LogInformation(Localization.StringTable.CachedString822(), configuration.AccountId);
                connected = true;
                RaiseMarketDataFault();
                SubscribeToHub();
            }
            catch
            {
                // Only the connection opened by this call is released, and the error still reaches
                // the caller.
                TryReleaseTransport(connection);
                throw;
            }
            finally
            {
                reentrancyFlag.Value = false;
            }
        }
        finally
        {
            disposeGate.Release();
        }
    }
}
