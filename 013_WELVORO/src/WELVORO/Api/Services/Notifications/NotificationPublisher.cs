using System.Threading.Channels;

namespace WELVORO.Api.Services.Notifications;

/// <summary>
/// The queue between the senders of notifications (live sessions, screeners, reminders) and the
/// dispatcher that delivers them; a full queue refuses the newest envelope.
/// </summary>
public sealed class NotificationPublisher : INotificationPublisher
{
    public const int Capacity = 1024;

    private readonly Channel<NotificationEnvelope> _queue = Channel.CreateBounded<NotificationEnvelope>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });

    public bool TryEnqueue(NotificationEnvelope envelope) => _queue.Writer.TryWrite(envelope);

    /// <summary>The queued envelopes, in the order they were published.</summary>
    public ChannelReader<NotificationEnvelope> Reader => _queue.Reader;
}
