/*
 * Stops the relay host either on hosted-service shutdown or on async disposal. Both paths hold
 * _stateLock, set _stopRequested and call StopCoreAsync. DisposeAsync sets _disposed atomically so
 * its stop runs once, then disposes the lock. StopAsync checks _disposed and copes with a disposed
 * lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.CTrader;
using WELVORO.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services
{
    public sealed partial class LocalBrokerRelayHostService : IHostedService, IAsyncDisposable
    {
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // This volatile read pairs with the Interlocked.Exchange in DisposeAsync, so a stop
            // after disposal returns without touching the lock.
            if (System.Threading.Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            try
            {
                await _stateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // The lock was disposed after the flag check, so there is nothing left to stop.
                return;
            }

            try
            {
                _stopRequested = true;
                await StopCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Any ObjectDisposedException from Release is ignored so it cannot replace an
                    // exception from StopCoreAsync.
                    _stateLock.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first caller gets 0 back and goes on; later calls return at once.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                try
                {
                    // Waiting with no token means disposal always waits for a running StopAsync to
                    // finish.
                    await _stateLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                    try
                    {
                        _stopRequested = true;
                        await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        _stateLock.Release();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
            finally
            {
                // This runs even if StopCoreAsync throws, though that exception still propagates.
                _stateLock.Dispose();
            }
        }
    }
}
