/*
 * Unsubscribing removes channels under the shared gate and then aborts the socket. Receiving a
 * batch connects, sends an action carrying the API key and runs the receive loop. It then sends a
 * second action listing the current channel keys and collects every event until the pending
 * request completes. All of these steps share one deadline.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace WELVORO.Massive
{
    public sealed partial class MassiveWebSocketClient : IDisposable
    {
        public async Task UnsubscribeAsync(IEnumerable<string> symbols)
        {
            // An empty normalized list returns before taking the gate.
            string[] channels = NormalizeChannels(symbols);
            if (channels.Length == 0) return;

            await gate.WaitAsync().ConfigureAwait(false);

            try
            {
                if (disposeRequested) return;
                RemoveChannels(channels);
                // The channel change sends nothing over the socket; the open connection is aborted
                // instead.
                socket.Abort();
            }
            finally { gate.Release(); }
        }

        public async Task<List<JsonElement>> ReceiveBatchAsync(CancellationToken token)
        {
            if (activeFeed is null)
                throw new InvalidOperationException(Resources.Messages.RG());

            try
            {
                var ret = new List<JsonElement>();
                Uri endpoint = ResolveStreamUri(configuration, activeFeed);
                using CancellationTokenSource lnk = CancellationTokenSource.CreateLinkedTokenSource(token, shutdownSource.Token);

                // CloseTimeout counts from here and covers the connect, both sends, the receive
                // loop and the read loop together.
                lnk.CancelAfter(CloseTimeout);
                await socket.ConnectAsync(endpoint, lnk.Token).ConfigureAwait(false);
                await SendActionAsync(Resources.Messages.Rg(), apiKey, lnk.Token).ConfigureAwait(false);
                await RunReceiveLoopAsync(lnk.Token).ConfigureAwait(false);

                string[] syms = GetChannelKeys();
                // With no channel keys, an empty list is returned and the second action is never
                // sent.
                if (syms.Length == 0)
                {
                    return ret;
                }

                PendingRequest subscription = new PendingRequest(syms, GetFeedTimeUtc());
                await SendActionAsync(Resources.Messages.RH(), string.Join(',', syms), lnk.Token).ConfigureAwait(false);

                while (!subscription.Completion.Task.IsCompleted)
                {
                    ReceivedMessage? read = await ReceiveMessageAsync(lnk.Token).ConfigureAwait(false);
                    // A read with no value is treated as a lost stream.
                    if (!read.HasValue) { throw new IOException(Resources.Messages.Rh()); }

                    ReceivedMessage message = read.Value;
                    using JsonDocument doc = JsonDocument.Parse(message.Payload);
                    foreach (JsonElement el in EnumerateEvents(doc.RootElement))
                    {
                        if (TryParseStatus(el, out MassiveStreamStatusEvent evt))
                        {
                            CompleteSubscription(subscription, evt);
                        }

                        // Checked before adding, so at most 50000 elements are kept; status events
                        // count toward the limit too.
                        if (ret.Count == 50000) throw new InvalidDataException(Resources.Messages.hu());
                        // Each element is cloned because the JsonDocument is disposed after each
                        // message.
                        ret.Add(el.Clone());
                    }
                }

                // Awaiting rethrows if the completion ended faulted or cancelled.
                await subscription.Completion.Task.ConfigureAwait(false);
                return ret;
            }
            catch (OperationCanceledException ex) when (!token.IsCancellationRequested && !shutdownSource.IsCancellationRequested)
            {
                // Only cancellation from the linked deadline becomes a timeout; caller or shutdown
                // cancellation passes through unchanged.
                throw new TimeoutException(Resources.Messages.RI(), ex);
            }
        }

    }
}
