/*
 * Part of the Alpaca client that starts two background loop tasks on demand and turns JSON
 * payloads into a sequence of objects. RefreshAsync and RunReceiveLoopAsync follow the same
 * pattern, each with its own gate. Each one enters its gate, and starts a new loop task only if
 * none exists or the last one has completed. Before starting, it resets shared state under a lock.
 * It then releases the gate and awaits a further method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Orders;

namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient : ILiveBrokerReadableDealHistorySource<ProtoOADeal>, ILiveBrokerAccountValuesSource,
        ILiveBrokerEquityHistorySource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerLatestQuoteSource, ILiveBrokerCapabilityGate, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy
    {
        /// <summary>
        /// Yields a lone object as itself, or each item of an array. Because this is an iterator, a
        /// wrong kind throws only when enumeration begins, and a bad array item throws only after
        /// the items before it were yielded.
        /// </summary>
        private static IEnumerable<JsonElement> EnumerateElements(JsonElement source, string path)
        {
            if (source.ValueKind == JsonValueKind.Object)
            {
                yield return source;
                yield break;
            }
            if (source.ValueKind != JsonValueKind.Array)
            {
                throw new WebSocketException(path + Resources.Messages.jt());
            }
            foreach (JsonElement current in source.EnumerateArray())
            {
                if (current.ValueKind != JsonValueKind.Object)
                {
                    throw new WebSocketException(path + Resources.Messages.jU());
                }
                yield return current;
            }
        }

        private async Task RefreshAsync(CancellationToken cancellationToken)
        {
            // Holding subscribeGate keeps concurrent callers from starting two loop tasks at once.
            await subscribeGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                ObjectDisposedException.ThrowIf(isDisposed, this);
                // A completed task, including a faulted or cancelled one, is treated like a
                // missing one and replaced.
                if (heartbeatLoopTask == null || heartbeatLoopTask.IsCompleted)
                {
                    connectionCts?.Dispose();
                    // Linking to shutdownCts means shutdown also cancels the new connection
                    // source.
                    connectionCts = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
                    // Clearing quotes, subscriptions, caches and the stored fault before the new
                    // task starts keeps the fresh loop from seeing leftover state.
                    lock (depthLock)
                    {
                        faultException = null;
                        isAuthenticating = false;
                        latestQuotes.Clear();
                        activeTickers.Clear();
                        barSymbols.Clear();
                        depthSymbols.Clear();
                        cachedSubscriptions = null;
                        ClearCaches();
                        RefreshMarketDataReadiness();
                    }
                    // With CancellationToken.None, the caller's token cannot stop the task from
                    // being scheduled.
                    heartbeatLoopTask = Task.Run(StreamLatestQuotes, CancellationToken.None);
                }
            }
            finally
            {
                subscribeGate.Release();
            }
            // Awaited outside the gate, whether the loop task was just started or already running.
            await RunWorkerAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task RunReceiveLoopAsync(CancellationToken cancellationToken)
        {
            await connectGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                ObjectDisposedException.ThrowIf(isDisposed, this);
                // Same start-once check as RefreshAsync, here for readLoopTask under connectGate.
                if (readLoopTask == null || readLoopTask.IsCompleted)
                {
                    connectCancellation?.Dispose();
                    connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownCts.Token);
                    lock (stateLock)
                    {
                        lastException = null;
                        isReconnecting = false;
                        RenewRefreshSignal();
                    }
                    readLoopTask = Task.Run(StreamMinuteBars, CancellationToken.None);
                }
            }
            finally
            {
                connectGate.Release();
            }
            // Runs after the gate is released, even when the existing read loop was reused.
            await RunHeartbeatAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
