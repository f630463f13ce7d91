/*
 * Builds a backfill request that covers each subscribed channel from a start time up to the
 * current feed time. It hands that request to the BackfillRequested callback, applies it as the
 * backfill cursor, marks the client ready and raises a status event. Nested helpers parse nullable
 * integers from JSON, send one event batch with the shutdown token and filter out symbols already
 * seen. ReceivePump reads socket messages into a channel and caps the total queued payload bytes.
 * On failure it completes the queue with the error and cancels a shared token source.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Messages = global::Resources.Messages;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    private async Task<MassiveStreamBackfillRequest?> BuildBackfillRequestAsync(
        DateTime? fromUtc,
        CancellationToken cancellationToken)
    {
        // The callback is read once, so the null check and the later call use the same value.
        var backfillRequested = BackfillRequested;
        var now = GetFeedTimeUtc();
        Dictionary<string, DateTime> channelStartsUtc;
        // channelStates is read under syncRoot, so the snapshot is built from one consistent
        // state.
        lock (syncRoot)
        {
            channelStartsUtc = new Dictionary<string, DateTime>(
                channelStates.Count,
                StringComparer.Ordinal);
            foreach (var (channel, state) in channelStates)
            {
                // Each channel's start is fromUtc if given, else its last event time, else its
                // subscription time. Any start later than now is clamped to now. For example, with
                // now at 12:00, a start of 12:05 becomes 12:00.
                var startUtc = fromUtc ?? state.LastEventUtc ?? state.SubscribedUtc;
                channelStartsUtc.Add(channel, startUtc <= now ? startUtc : now);
            }
        }

        // With no channels, null is returned before the feed and callback checks run.
        if (channelStartsUtc.Count == 0)
        {
            return null;
        }

        if (activeFeed is null)
        {
            throw new InvalidOperationException(Messages.Ra());
        }

        if (backfillRequested is null)
        {
            throw new InvalidOperationException(Messages.RB());
        }

        // The request range starts at the earliest channel start and ends at now. The per-channel
        // starts travel with it.
        var request = new MassiveStreamBackfillRequest(
            activeFeed,
            [.. channelStartsUtc.Keys],
            channelStartsUtc.Values.Min(),
            now)
        {
            ChannelStartsUtc = channelStartsUtc
        };
        await backfillRequested(request, cancellationToken).ConfigureAwait(false);
        return request;
    }

    private async Task<MassiveStreamBackfillRequest?> BackfillAsync(
        DateTime? sinceUtc,
        CancellationToken cancellationToken)
    {
        // Cancellation and the open socket are checked before any request is built or any callback
        // runs.
        cancellationToken.ThrowIfCancellationRequested();

        if (socket.State != WebSocketState.Open)
        {
            throw new IOException(Messages.Rb());
        }

        var request = await BuildBackfillRequestAsync(sinceUtc, cancellationToken)
            .ConfigureAwait(false);

        // The cursor is applied and the client is marked ready even when no request was built.
        ApplyBackfillCursor(request);
        isReady = true;

        RaiseHandlers(
            statusChanged,
            new MassiveStreamStatusEvent(Messages.RC(), Messages.Rc()),
            Messages.Gz());

        return request;
    }

    private sealed partial class ChannelDelegates
    {
        public static readonly ChannelDelegates Instance = new ChannelDelegates();

        internal bool IsNotBlank(string value) =>
            !string.IsNullOrWhiteSpace(value);

        internal string TrimValue(string value) =>
            value.Trim();

        /// <summary>
        /// Accepts a JSON number that fits in Int32, or a string that parses as an invariant
        /// integer. Both 42 and "42" give 42, while "4.2" and true give null.
        /// </summary>
        internal int? ReadNullableInt(JsonElement value)
        {
            int parsed;

            if (value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out parsed))
            {
                return parsed;
            }

            return value.ValueKind == JsonValueKind.String &&
                int.TryParse(
                    value.GetString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out parsed)
                ? parsed
                : null;
        }

        internal bool HasValue(int? value) =>
            value.HasValue;

        /// <summary>
        /// Reading Value on an empty int? throws, so callers check HasValue first.
        /// </summary>
        internal int GetValue(int? value) =>
            value.Value;
    }

    /// <summary>
    /// Dispatches the stored batch using the client's shutdown token, so a shutdown can cancel it.
    /// </summary>
    private sealed class BatchSendContext
    {
        public MassiveWebSocketClient Client = null!;
        public List<JsonElement> Batch = null!;

        internal Task SendBatchAsync() =>
            Client.DispatchEventsAsync(Batch, Client.shutdownSource.Token);
    }

    private sealed class UnseenSymbolFilter
    {
        public HashSet<string> Seen = null!;

        /// <summary>
        /// The test uses whatever comparer Seen was created with.
        /// </summary>
        internal bool IsUnseen(string symbol) =>
            !Seen.Contains(symbol);
    }

    private sealed class ReceivePump
    {
        public MassiveWebSocketClient Client = null!;
        public CancellationToken Token;
        public long BufferedBytes;
        public long MaxBufferedBytes;
        public Channel<ReceivedMessage> Queue = null!;
        public CancellationTokenSource Cancellation = null!;

        /// <summary>
        /// The loop runs until Token is cancelled. A null message ends the pump with an
        /// IOException.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                while (!Token.IsCancellationRequested)
                {
                    var message = await Client.ReceiveMessageAsync(Token)
                        .ConfigureAwait(false);

                    if (message is null)
                    {
                        throw new IOException(
                            Messages.rQ());
                    }

                    // The payload length is added first and then compared with the limit, and an
                    // overflow is undone. With a max of 1000, 900 buffered and a 200-byte payload,
                    // the total reaches 1100, falls back to 900 and the pump throws.
                    if (Interlocked.Add(ref BufferedBytes, message.Value.Payload.Length) >
                        MaxBufferedBytes)
                    {
                        Interlocked.Add(ref BufferedBytes, -message.Value.Payload.Length);
                        throw new IOException(
                            Messages.rq());
                    }

                    // TryWrite fails when the channel is full or already completed. The byte count
                    // is then rolled back.
                    if (!Queue.Writer.TryWrite(message.Value))
                    {
                        Interlocked.Add(ref BufferedBytes, -message.Value.Payload.Length);
                        throw new IOException(
                            Messages.rq());
                    }
                }
            }
            catch (OperationCanceledException)
                when (Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // The queue is completed with the exception so the reader sees the failure.
                // Cancelling the shared source stops the work tied to it.
                Queue.Writer.TryComplete(exception);
                Cancellation.Cancel();
                throw;
            }
            finally
            {
                // After a normal cancellation this completes the queue cleanly. After an error the
                // queue is already completed, so this call has no effect.
                Queue.Writer.TryComplete();
            }
        }
    }
}
