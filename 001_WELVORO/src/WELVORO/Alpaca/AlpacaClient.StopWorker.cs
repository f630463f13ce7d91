/*
 * Keeps a market-data websocket stream open until cancellation. Each pass creates a connection,
 * resets quote and cache state, connects, handles the first batch of messages and then receives
 * until the stream ends. Fields shared with other members, such as streamConnection,
 * faultException and latestQuotes, are changed only while holding depthLock. A failure before any
 * successful connection, or a protocol error, is stored as the fault and ends the loop. Other
 * failures clear subscription state and retry after a backoff delay.
 */
#pragma warning disable CS0618

using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using WebSocketErrors;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient :
    ILiveBrokerReadableDealHistorySource<ProtoOADeal>,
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
    private async Task StopWorkerAsync(CancellationToken cancellationToken)
    {
        var hasConnected = false;
        var attempt = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            using var connection = socketFactory.CreateConnection();
            try
            {
                try
                {
                    lock (depthLock)
                    {
                        // Each attempt takes a new subscription id. With checked, an overflow
                        // throws, and the catch below treats that like any other failure.
                        activeSubscriptionId = checked(activeSubscriptionId + 1L);
                        latestQuotes.Clear();
                        ClearCaches();
                    }

                    var uri = new Uri(apiConfiguration.ResolveMarketDataWebSocketUrl(null, null, null), UriKind.Absolute);
                    await ConnectWithTimeoutAsync(connection, uri, Resources.Messages.Ln(), cancellationToken).ConfigureAwait(false);
                    var messages = await FetchJsonElementsAsync(connection, cancellationToken).ConfigureAwait(false);

                    lock (depthLock)
                    {
                        streamConnection = connection;
                        faultException = null;
                        lastFault = null;
                        isAuthenticating = true;
                        RefreshMarketDataReadiness();
                    }

                    // Resetting attempt means the backoff after a later drop starts again from its
                    // first delay.
                    hasConnected = true;
                    attempt = 0;
                    SetConnected(messages != null);
                    if (messages != null)
                    {
                        foreach (var message in messages)
                        {
                            HandleMessage(message);
                        }
                    }

                    await ReceiveMessagesAsync(connection, cancellationToken).ConfigureAwait(false);
                    // ReceiveMessagesAsync returning normally means the stream ended, so throwing
                    // sends that case through the reconnect path below.
                    throw new System.Net.WebSockets.WebSocketException(Resources.Messages.LV());
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // If the very first attempt fails, hasConnected is false and the loop stops.
                    // After one success, a plain WebSocketException is retried.
                    var isFatal = !hasConnected || exception is WebSocketProtocolException;

                    lock (depthLock)
                    {
                        streamConnection = null;
                        isAuthenticating = false;
                        activeTickers.Clear();
                        barSymbols.Clear();
                        depthSymbols.Clear();
                        cachedSubscriptions = null;
                        if (isFatal)
                        {
                            // The fault is kept only when the loop is about to stop. Retried
                            // failures leave faultException cleared.
                            faultException = exception;
                        }

                        latestQuotes.Clear();
                        ClearCaches();
                        RefreshMarketDataReadiness();
                    }

                    if (isFatal)
                    {
                        // The reporting path depends on whether any connection ever succeeded.
                        if (hasConnected)
                        {
                            ReportException(exception);
                        }
                        else
                        {
                            HandleException(exception);
                        }

                        return;
                    }

                    // The faulted state is raised only when there are subscriptions that the drop
                    // interrupts.
                    if (HasMarketDataSubscriptions)
                    {
                        MarkFaulted(Resources.Messages.Lv());
                    }

                    logger?.LogWarning(exception, Resources.Messages.LW(), attempt + 1);
                    // The post-increment passes the current count: the first retry waits
                    // backoffDelayFunc(0), the next waits backoffDelayFunc(1), while the log shows
                    // 1 and then 2.
                    await reconnectDelayFunc(backoffDelayFunc(attempt++), cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                lock (depthLock)
                {
                    // The field is cleared only if it still refers to this pass's connection.
                    if (ReferenceEquals(streamConnection, connection))
                    {
                        streamConnection = null;
                    }
                }

                // This runs on every exit from the pass, including the return paths, before the
                // using disposes the connection.
                await OpenSessionAsync(connection).ConfigureAwait(false);
            }
        }
    }
}
