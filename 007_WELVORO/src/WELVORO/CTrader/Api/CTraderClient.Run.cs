/*
 * Opens and authorizes a cTrader connection, or reconnects when none is connected.
 * OpenConnectionAsync runs each attempt inside disposeGate and reuses a connected,
 * application-authenticated connection; otherwise it connects, swaps the result into
 * activeConnection and authorizes it. RunAsync returns early when connected and otherwise hands
 * off to ConnectCoreAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Trading;
using Localization;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api;

public sealed partial class CTraderClient : IDisposable
{
    #region Connection

    private async Task OpenConnectionAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(isClosing, this);
        // The linked token cancels the gate wait, connect and authorization when either the
        // caller's token or lifetimeSource is cancelled.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetimeSource.Token);
        var linkedToken = linkedSource.Token;

        await disposeGate.WaitAsync(linkedToken);
        try
        {
            // Checked again because closing may have begun while waiting for the gate.
            ObjectDisposedException.ThrowIf(isClosing, this);
            ICTraderConnection? connection = activeConnection;
            if (connection != null && connection.IsConnected && applicationAuthenticated)
            {
                return;
            }

            var host = ResolveHost();
            var port = ResolvePort();
            logger?.LogInformation(StringTable.CachedString757(), host, port, configuration.IsDemo);

            connection = await ConnectAsync2(host, linkedToken);
            // Any previous connection is disposed only after the new one is installed.
            Interlocked.Exchange(ref activeConnection, connection)?.Dispose();

            reentrancyFlag.Value = true;
            try
            {
                try
                {
                    await AuthorizeApplicationAsync(linkedToken);
                }
                catch
                {
                    // The new transport is released before the authorization error propagates.
                    TryReleaseTransport(connection);
                    throw;
                }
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

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        if (IsConnected)
        {
            return;
        }

        logger?.LogWarning(StringTable.CachedString758());
        await ConnectCoreAsync(cancellationToken, false);
    }

    #endregion
}
