/*
 * Keeps a trading stream running in a loop until cancellation. Each pass opens a fresh connection,
 * connects, runs the session setup, replays buffered updates, then waits in RefreshAccountAsync.
 * When that call returns, the pass is treated as a failure so the same catch path handles it. A
 * failure before any successful connect records the error and stops. Later failures reset state
 * and retry with backoff, except protocol errors, which stop. Shared fields change only under
 * stateLock, and each change is followed by RenewRefreshSignal.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WebSocketErrors;
using static Resources.Messages;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaClient
{
    private async Task RunBackgroundAsync(CancellationToken cancellationToken)
    {
        // attempt sets the backoff delay and goes back to 0 after each successful connect.
        // connected is never cleared, so one success turns later failures from stopping into
        // retrying.
        int attempt = 0;
        bool connected = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            using (Orders.IWebSocketConnection connection = socketFactory.CreateConnection())
            {
                bool stop = false;
                try
                {
                    try
                    {
                        Uri uri = new Uri(apiConfiguration.ResolveTradingWebSocketUrl(default(bool?), null),
                            UriKind.Absolute);
                        await ConnectWithTimeoutAsync(connection, uri, Lq(), cancellationToken).ConfigureAwait(false);
                        ClientSession session = new ClientSession();
                        await PlaceOrderAsync(connection, session, cancellationToken).ConfigureAwait(false);
                        lock (stateLock)
                        {
                            lastException = null;
                            // checked makes an overflow throw, and the catch below handles that
                            // like any other failure.
                            streamGeneration = checked(streamGeneration + 1);
                            RenewRefreshSignal();
                        }

                        // Updates gathered by the session go to HandleExecutionReport in order,
                        // before the account refresh starts.
                        foreach (JsonElement update in session.Updates)
                        {
                            HandleExecutionReport(update);
                        }

                        lock (stateLock)
                        {
                            isReconnecting = true;
                            RenewRefreshSignal();
                        }

                        connected = true;
                        attempt = 0;
                        await RefreshAccountAsync(connection, cancellationToken).ConfigureAwait(false);
                        // Reaching this line means RefreshAccountAsync returned without error, and
                        // throwing sends the pass into the reconnect path below.
                        throw new WebSocketException(Lw());
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        stop = true;
                    }
                    catch (Exception ex)
                    {
                        lock (stateLock)
                        {
                            isReconnecting = false;
                            // Only a failure before the first successful connect is kept as
                            // lastException here.
                            if (!connected)
                            {
                                lastException = ex;
                            }

                            RenewRefreshSignal();
                        }

                        if (!connected)
                        {
                            stop = true;
                        }
                        else
                        {
                            ResetState(ex);
                            if (ex is WebSocketProtocolException)
                            {
                                lock (stateLock)
                                {
                                    lastException = ex;
                                    RenewRefreshSignal();
                                }

                                stop = true;
                            }
                            else
                            {
                                // After a connect, the first failure logs 1, waits
                                // backoffDelayFunc(0) and leaves attempt at 1; the next failure
                                // logs 2 and waits backoffDelayFunc(1).
                                logger?.LogWarning(ex, LX(), attempt + 1);
                                await reconnectDelayFunc(backoffDelayFunc(attempt++), cancellationToken)
                                    .ConfigureAwait(false);
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on every exit from the pass, including cancellation and stop, before
                    // the connection is disposed.
                    await OpenSessionAsync(connection).ConfigureAwait(false);
                }

                if (stop)
                {
                    return;
                }
            }
        }
    }
}
