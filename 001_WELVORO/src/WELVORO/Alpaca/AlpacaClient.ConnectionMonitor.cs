/*
 * Shuts down the client's two stream loops and resets their state. The market-data teardown runs
 * under subscribeGate. It clears tickers, bars, depth symbols and quotes under depthLock both
 * before and after cancelling and awaiting the heartbeat loop. StopAsync does nothing when no
 * heartbeat loop exists; otherwise it reports whether ticker or bar subscriptions existed and then
 * runs that teardown. The trading-stream teardown does the same with connectGate, readLoopTask and
 * stateLock. In both teardowns a loop fault other than cancellation is rethrown only after the
 * state is reset, and the gate is released in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using WELVORO.Engine.Native;
using Google.Protobuf;
using OpenAPI.Net;
namespace WELVORO.Alpaca
{
    public sealed partial class AlpacaClient
        : ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
          ILiveBrokerAccountValuesSource,
          ILiveBrokerEquityHistorySource,
          IDisposable,
          ILiveBrokerMinuteBarStream,
          ILiveBrokerMarketDataContinuitySource,
          ILiveBrokerLatestQuoteSource,
          ILiveBrokerCapabilityGate,
          ILiveBrokerPositionProtectionCapabilities,
          ILiveBrokerNativeProtectionExecutionSource,
          ILiveBrokerProtectionOrderSource,
          ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
          ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
          ILiveBrokerOwnedExitOrderProbe,
          ILiveBrokerProtectionResizePolicy
    {
        /// <summary>
        /// Tears down the market-data connection: clears subscription state,
        /// cancels and awaits the heartbeat loop and releases its cancellation source.
        /// </summary>
        private async Task ResubscribeAsync()
        {
            // The gate serialises teardowns, so a second caller waits until the first finishes and
            // then finds heartbeatLoopTask already null.
            await subscribeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The pending fault flag is cleared only when no market-data subscriptions remain;
                // otherwise it is left as it was.
                if (!HasMarketDataSubscriptions)
                {
                    lock (depthLock)
                    {
                        hasPendingFault = false;
                    }
                }

                // Clearing before the cancel means that code locking depthLock sees empty
                // subscriptions while the loop is still winding down.
                lock (depthLock)
                {
                    activeTickers.Clear();
                    barSymbols.Clear();
                    depthSymbols.Clear();
                    cachedSubscriptions = null;
                    isAuthenticating = false;
                    latestQuotes.Clear();
                    ClearCaches();
                    RefreshMarketDataReadiness();
                }

                // Cancellation is signalled before the await, so the loop can end through its
                // token instead of being waited on indefinitely.
                connectionCts?.Cancel();
                Exception loopFault = null;
                if (heartbeatLoopTask != null)
                {
                    try
                    {
                        // Cancellation is the expected way for the loop to end, so it is
                        // swallowed. Any other exception is rethrown once the state below has
                        // been reset, and the finally block still releases the gate.
                        await heartbeatLoopTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        loopFault = ex;
                    }
                }

                heartbeatLoopTask = null;
                // The source is disposed only after the loop has completed, so the loop never
                // observes a disposed token source.
                connectionCts?.Dispose();
                connectionCts = null;

                // Clearing a second time discards anything the loop wrote to the shared
                // collections between the first clear and its exit.
                lock (depthLock)
                {
                    streamConnection = null;
                    isAuthenticating = false;
                    cachedSubscriptions = null;
                    latestQuotes.Clear();
                    ClearCaches();
                    activeTickers.Clear();
                    barSymbols.Clear();
                    depthSymbols.Clear();
                    RefreshMarketDataReadiness();
                }

                if (loopFault != null)
                {
                    // ExceptionDispatchInfo rethrows the loop's exception with its original stack
                    // trace rather than a new one from this method.
                    ExceptionDispatchInfo.Capture(loopFault).Throw();
                }
            }
            finally
            {
                subscribeGate.Release();
            }
        }

        /// <summary>
        /// Re-announces the connection state and resubscribes while the market-data loop is running.
        /// </summary>
        private async Task StopAsync()
        {
            // With no heartbeat loop running, no connection change is raised and no teardown
            // happens.
            if (heartbeatLoopTask == null)
            {
                return;
            }

            bool hasSubscriptions;
            lock (depthLock)
            {
                // Depth subscriptions are not counted: with only depth symbols active,
                // hasSubscriptions is false.
                hasSubscriptions = activeTickers.Count > 0 || barSymbols.Count > 0;
            }

            // The change is reported from the state before teardown, because ResubscribeAsync
            // clears the collections that were just read.
            OnConnectionChanged(hasSubscriptions);
            await ResubscribeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the trading stream: cancels and awaits the read loop, releases its
        /// cancellation source and resets the reconnect flag.
        /// </summary>
        private async Task MonitorConnectionAsync()
        {
            await connectGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Same order as the market-data teardown: signal cancel, await the loop, then
                // reset its handles and flags.
                connectCancellation?.Cancel();
                Exception loopFault = null;
                if (readLoopTask != null)
                {
                    try
                    {
                        await readLoopTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        loopFault = ex;
                    }
                }

                readLoopTask = null;
                // Disposal waits until readLoopTask has finished, so the loop never sees a
                // disposed source.
                connectCancellation?.Dispose();
                connectCancellation = null;

                lock (stateLock)
                {
                    // The reconnect flag and refresh signal are reset together under stateLock so
                    // other code taking that lock never sees one updated without the other.
                    isReconnecting = false;
                    RenewRefreshSignal();
                }

                if (loopFault != null)
                {
                    ExceptionDispatchInfo.Capture(loopFault).Throw();
                }
            }
            finally
            {
                connectGate.Release();
            }
        }
    }
}
