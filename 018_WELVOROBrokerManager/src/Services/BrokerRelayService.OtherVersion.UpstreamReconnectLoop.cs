/*
 * Runs a relay's upstream reconnect loop and two small helpers used around it. Each reconnect
 * attempt takes a gate for the relay key, asks the health source to reconnect under a per-attempt
 * timeout linked to the caller's token, and returns once `A` confirms success. Otherwise it waits
 * and tries again: the wait grows after transient failures and switches to a fixed delay after
 * permanent ones. `ReconcileIntoAsync` pushes one reconcile outcome into a shared completion
 * source, and `RunThenReleaseAsync` pairs `f` with `F`.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WELVORO.BrokerManager.Models;

namespace WELVORO.BrokerManager.Services
{
    public sealed partial class BrokerRelayService : IDisposable
    {
        /// <summary>
        /// The result goes into the caller's completion source instead of being returned, so every
        /// awaiter of `relay.InFlightReconcileTask` sees the same result, cancellation or
        /// exception.
        /// </summary>
        private static async Task ReconcileIntoAsync(hu relay, CancellationToken cancellationToken, TaskCompletionSource<ProtoOAReconcileRes> completion)
        {
            try
            {
                try
                {
                    ProtoOAReconcileRes reconcile = await relay.BrokerClient.ReconcileAsync(cancellationToken);
                    completion.TrySetResult(reconcile);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }
            finally
            {
                lock (relay.SyncRoot)
                {
                    // The reference check under `SyncRoot` clears the field only if it still holds
                    // this task, so a newer in-flight reconcile is left in place.
                    if (object.ReferenceEquals(relay.InFlightReconcileTask, completion.Task))
                        relay.InFlightReconcileTask = null;
                }
            }
        }

        /// <summary>
        /// `F` runs after `f` whether or not `f` throws, and any exception still reaches the
        /// awaiter.
        /// </summary>
        private async Task RunThenReleaseAsync(hu relay)
        {
            try
            {
                await f(relay);
            }
            finally
            {
                F(relay);
            }
        }

        private async Task RunUpstreamReconnectLoopAsync(hu relay, CancellationToken cancellationToken, IRelayUpstreamTransportHealthSource healthSource)
        {
            // `delay` carries the backoff across passes, and `attempt` counts tries for logging,
            // starting at 1.
            TimeSpan delay = UpstreamReconnectInitialDelay;
            int attempt = 0;
            try
            {
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        attempt++;
                        // The gate is held only during the attempt, not during the wait. The
                        // finally releases it on every path, including the early returns.
                        SemaphoreSlim gate = b(relay.Key);
                        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        TimeSpan waitDelay;
                        try
                        {
                            if (!D(relay))
                                return;

                            // `attemptCts` ends a single reconnect after `vm` while still
                            // honouring the loop's token, and it is disposed on each pass.
                            using (CancellationTokenSource attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                            {
                                attemptCts.CancelAfter(vm);
                                try
                                {
                                    await healthSource.ReconnectIfDisconnectedAsync(attemptCts.Token).ConfigureAwait(false);
                                    // A reconnect call that doesn't throw is not enough; unless
                                    // `A` confirms success, the loop waits `delay` and grows it.
                                    if (A(relay, healthSource, false))
                                    {
                                        lock (relay.UpstreamStateSync)
                                        {
                                            relay.LastPermanentReconnectFailureMessage = null;
                                        }

                                        uz.LogInformation(hd.jz.gn(), relay.Key, attempt);
                                        return;
                                    }

                                    waitDelay = delay;
                                    delay = A(delay);
                                }
                                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    bool isPermanent = !a(ex);
                                    if (isPermanent)
                                    {
                                        // A permanent failure waits the fixed delay and resets
                                        // `delay`, so a later transient failure restarts the
                                        // backoff from the initial delay.
                                        waitDelay = UpstreamReconnectPermanentFailureDelay;
                                        delay = UpstreamReconnectInitialDelay;
                                        A(relay, ex, attempt, waitDelay);
                                    }
                                    else
                                    {
                                        waitDelay = delay;
                                        delay = A(delay);
                                        uz.LogWarning(ex, hd.jz.gO(), attempt, relay.Key, waitDelay.TotalMilliseconds);
                                    }

                                    // The test hook fires for both permanent and transient
                                    // failures, with the wait that was chosen.
                                    UpstreamReconnectAttemptFailedForTesting?.Invoke(ex, isPermanent, waitDelay);
                                }
                            }
                        }
                        finally
                        {
                            gate.Release();
                        }

                        // Every path that reaches this line has assigned `waitDelay`, because all
                        // other paths return.
                        await Task.Delay(waitDelay, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    // Cancellation and disposal end the loop quietly; any other exception ends it
                    // with an error log.
                    uz.LogError(ex, hd.jz.go(), relay.Key);
                }
            }
            finally
            {
                // The reset of `relay.D` runs on every exit, including a successful return.
                Interlocked.Exchange(ref relay.D, 0);
                bool disconnected;
                lock (relay.UpstreamStateSync)
                {
                    disconnected = !relay.UpstreamConnected;
                }

                // `UpstreamConnected` is read under its lock. `b` is called only when the upstream
                // is still disconnected, the token hasn't fired and `D(relay)` holds.
                if (disconnected && !cancellationToken.IsCancellationRequested && D(relay))
                    b(relay);
            }
        }
    }
}
