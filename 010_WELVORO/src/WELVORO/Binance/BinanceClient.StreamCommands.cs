/*
 * Sends one JSON control command over a websocket and waits for its acknowledgement. A numeric id
 * from a shared counter is registered in pendingAcks with a completion source. The payload is sent
 * under tradeLock, and the call then waits up to 15 seconds for that completion. The entry is
 * removed whatever the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using App.Serialization;

namespace WELVORO.Binance
{
    public sealed partial class BinanceClient : ILiveBrokerAccountValuesSource, IDisposable, ILiveBrokerMinuteBarStream, ILiveBrokerMarketDataContinuitySource, ILiveBrokerDepthStream, ILiveBrokerTradePrintStream, ILiveBrokerTimeInForceCapability, ILiveBrokerExecutionInventoryAdjustmentSource
    {
        private async global::System.Threading.Tasks.Task SendCommandAsync(string method, string[] parameters, global::System.Threading.CancellationToken cancellationToken, global::System.Net.WebSockets.ClientWebSocket? socket)
        {
            // The interlocked increment gives each concurrent call a distinct id even when callers
            // race.
            var id = global::System.Threading.Interlocked.Increment(ref this.connectAttempts);
            // Continuations run asynchronously, so completing the source does not run this
            // method's remaining code inline on the completer's thread.
            var completion = new global::System.Threading.Tasks.TaskCompletionSource<bool>(
            global::System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so it already exists when a reply to this id
            // could arrive.
            this.pendingAcks[id] = completion;
            // Falls back to marketSocket when no socket is passed; a null result is rejected
            // inside the lock.
            var activeSocket = socket ?? this.marketSocket;
            var sent = false;
            try
            {
                try
                {
                    await this.tradeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        if (activeSocket == null)
                        {
                            throw new global::System.IO.IOException("binance_websocket_control_send_failed");
                        }
                        var payload = global::System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Triplet<string, string[], long>(method, parameters, id), null as global::System.Text.Json.JsonSerializerOptions);
                        var sendTask = activeSocket.SendAsync(payload.AsMemory(), global::System.Net.WebSockets.WebSocketMessageType.Text, true, cancellationToken);
                        await sendTask.ConfigureAwait(false);
                        sent = true;
                        // Waiting while still holding the lock spaces consecutive commands at
                        // least MarketControlInterval apart.
                        await global::System.Threading.Tasks.Task.Delay(this.MarketControlInterval, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        this.tradeLock.Release();
                    }
                    // Waits outside the lock so other commands can be sent meanwhile; a timeout or
                    // cancellation throws into the catch below.
                    _ = await completion.Task.WaitAsync(global::System.TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Only a command that actually went out can leave the socket suspect; failures
                    // before sending just rethrow.
                    if (sent)
                    {
                        if (activeSocket != null && this.IsStaleSocket(activeSocket))
                        {
                            activeSocket.Abort();
                        }
                    }
                    throw;
                }
            }
            finally
            {
                // Removal runs on success, timeout and error alike, so abandoned ids do not stay
                // in pendingAcks.
                this.pendingAcks.TryRemove(id, out _);
            }
        }
    }
}
