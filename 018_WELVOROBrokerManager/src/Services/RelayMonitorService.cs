using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.BrokerManager.Serialization;

namespace WELVORO.BrokerManager.Services;

/// <summary>
/// Serves the relay monitor WebSocket: each connected monitor receives a snapshot of the relay's
/// metrics and clients when it connects and once a second after that, and every relay event
/// published meanwhile, until it closes.
/// </summary>
public sealed class RelayMonitorService
{
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(1);
    private readonly ConcurrentDictionary<MonitorSession, byte> sessions = new();

    public int ConnectedMonitorClients => sessions.Count;

    public MonitorSession CreateSession(WebSocket socket) => new(socket);

    public async Task RunSessionAsync(
        MonitorSession session,
        Func<RelayMonitorMetricsSnapshot> metrics,
        Func<List<RelayMonitorClientInfo>> clients,
        CancellationToken cancellationToken)
    {
        sessions.TryAdd(session, 0);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var closed = WaitForCloseAsync(session.Socket, linked);
        try
        {
            using var timer = new PeriodicTimer(SnapshotInterval);
            do
            {
                await session.SendAsync(new RelayMonitorEventMessage
                {
                    EventType = RelayMonitorEventTypes.Snapshot,
                    Metrics = metrics() with { ConnectedMonitorClients = ConnectedMonitorClients },
                    Clients = clients()
                }, linked.Token);
            }
            while (await timer.WaitForNextTickAsync(linked.Token));
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            sessions.TryRemove(session, out _);
            await linked.CancelAsync();
            await closed;
        }
    }

    /// <summary>
    /// Sends one relay event to every connected monitor; a monitor that cannot take it is skipped.
    /// </summary>
    public async Task PublishAsync(RelayMonitorEventMessage message)
    {
        foreach (var session in sessions.Keys)
        {
            try
            {
                await session.SendAsync(message, CancellationToken.None);
            }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// The monitor only listens: what it sends is discarded, and its close frame ends the session.
    /// </summary>
    private static async Task WaitForCloseAsync(WebSocket socket, CancellationTokenSource session)
    {
        var buffer = new byte[1024];
        try
        {
            while ((await socket.ReceiveAsync(buffer, session.Token)).MessageType != WebSocketMessageType.Close)
            {
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            await session.CancelAsync();
        }
    }

    public sealed class MonitorSession(WebSocket socket) : IDisposable
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);

        public WebSocket Socket { get; } = socket;

        internal async Task SendAsync(RelayMonitorEventMessage message, CancellationToken cancellationToken)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, BrokerManagerJsonSerializerContext.Default.RelayMonitorEventMessage);
            await sendLock.WaitAsync(cancellationToken);
            try
            {
                await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public void Dispose() => sendLock.Dispose();
    }
}
