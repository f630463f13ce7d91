using System.Text.Json;
using System.Threading.Channels;

namespace WELVORO.Massive;

public sealed partial class MassiveWebSocketClient : IDisposable
{
    /// <summary>
    /// Subscribes more channels on the open session. A failed send aborts the socket, and the
    /// reconnect then subscribes every registered channel.
    /// </summary>
    private async Task SendChannelsAsync(string[] channels, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RegisterChannels(channels);
        await TrySendChannelsAsync(channels).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatches the events received while the session was confirmed, then every message the
    /// receive pump reads until the connection fails. After a reconnect the gap since each
    /// channel's last event is backfilled first.
    /// </summary>
    private async Task DispatchBatchAsync(List<JsonElement> elements, bool reconnected, CancellationToken cancellationToken)
    {
        var backfill = reconnected ? await BackfillAsync(null, cancellationToken).ConfigureAwait(false) : null;
        foreach (var element in elements)
            DispatchElements(element, backfill, 0);

        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pump = new ReceivePump
        {
            Client = this,
            Token = cancellation.Token,
            MaxBufferedBytes = ComputeBufferSizes(1).MaximumIncompleteMessageSize,
            Queue = Channel.CreateUnbounded<ReceivedMessage>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true }),
            Cancellation = cancellation
        };
        var pumpTask = pump.RunAsync();
        try
        {
            await foreach (var message in pump.Queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                Interlocked.Add(ref pump.BufferedBytes, -message.Payload.Length);
                using var document = JsonDocument.Parse(message.Payload);
                DispatchElements(document.RootElement, null, message.ReceivedAt);
            }
        }
        finally
        {
            await cancellation.CancelAsync().ConfigureAwait(false);
            await pumpTask.ConfigureAwait(false);
        }
    }
}
