/*
 * Runs a reconnecting receive-and-dispatch loop over a websocket and sends subscription requests
 * as JSON text frames. DispatchEventsAsync dispatches the batch it was given, then on each later
 * pass waits a delay computed from the attempt count, replaces the socket while holding the shared
 * gate, and dispatches the newly received batch with its flag set. SubscribeAsync also sends while
 * holding that gate, so subscriptions never interleave with a socket swap. After every pass, any
 * pending request in activeSession is failed with an IOException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    private async Task DispatchEventsAsync(List<JsonElement> elements, CancellationToken ct)
    {
        // Only the first pass dispatches the caller's batch directly, without waiting or
        // reconnecting.
        bool first = true;
        int attempts = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (first)
                {
                    first = false;
                    await this.DispatchBatchAsync(elements, false, ct).ConfigureAwait(false);
                }
                else
                {
                    TimeSpan delay = ComputeRetryDelay(attempts);
                    this.RaiseHandlers(this.statusChanged,
                        new MassiveStreamStatusEvent(
                            Resources.Messages.Rl(),
                            $"{Resources.Messages.RM()}{delay.TotalSeconds.ToString(Resources.Messages.Rm())}{Resources.Messages.RN()}{attempts}{Resources.Messages.Rn()}"),
                        Resources.Messages.Gz());
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    // Holding the gate keeps SubscribeAsync from sending on a socket that is being
                    // closed and replaced.
                    await this.gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        this.CloseSocket();
                        this.socket = this.CreateSocket();
                        elements = await this.ReceiveBatchAsync(ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        this.gate.Release();
                    }
                    await this.DispatchBatchAsync(elements, true, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This is reached only when ct itself is cancelled; other cancellations fall to
                // the general handler and the loop retries.
                return;
            }
            catch (Exception ex)
            {
                // isReady separates losing an established stream, which raises continuity-lost
                // handlers with the feed time, from a failed connect attempt.
                if (this.isReady)
                {
                    this.Logger?.LogWarning(ex, Resources.Messages.RO());
                    this.RaiseHandlers(this.continuityLostHandler, this.GetFeedTimeUtc(), Resources.Messages.Ro());
                }
                else
                {
                    this.Logger?.LogWarning(ex, Resources.Messages.RP(), attempts);
                }
                this.RaiseHandlers(this.statusChanged, new MassiveStreamStatusEvent(Resources.Messages.hp(), ex.Message), Resources.Messages.Gz());
            }
            finally
            {
                // A session that reached ready restarts the count at 1; otherwise it grows, so
                // three failed connects in a row leave attempts at 3.
                attempts = this.isReady ? 1 : attempts + 1;
                this.isReady = false;
                this.socket.Abort();
                elements.Clear();
                // Exchange clears the slot atomically, so only this path fails that request;
                // TrySetException does nothing if the request has already completed.
                PendingRequest? pending = Interlocked.Exchange(ref this.activeSession, null);
                pending?.Completion.TrySetException(new IOException(Resources.Messages.Rp()));
            }
        }
    }

    private async Task SendActionAsync(string type, string data, CancellationToken ct)
    {
        string json = new JsonObject
        {
            [Resources.Messages.RQ()] = type,
            [Resources.Messages.Rq()] = data
        }.ToJsonString();
        byte[] action = Encoding.UTF8.GetBytes(json);
        await this.socket.SendAsync(new ArraySegment<byte>(action), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async Task SubscribeAsync(IEnumerable<string> symbols, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposeRequested, this);
        string[] topicArray = MassiveWebSocketClient.NormalizeChannels(symbols);
        // An empty normalized list returns before the BackfillRequested check.
        if (topicArray.Length == 0)
        {
            return;
        }
        if (this.BackfillRequested == null)
        {
            throw new InvalidOperationException(Resources.Messages.RR());
        }
        await this.gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Disposal is checked again because it may have been requested while waiting for the
            // gate.
            ObjectDisposedException.ThrowIf(disposeRequested, this);
            await this.SendChannelsAsync(topicArray, ct).ConfigureAwait(false);
        }
        finally
        {
            this.gate.Release();
        }
    }
}
