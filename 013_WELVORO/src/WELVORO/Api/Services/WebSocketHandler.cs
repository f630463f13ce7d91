using System.Collections.Concurrent;
using System.Net.WebSockets;
using WELVORO.Api.Serialization;

namespace WELVORO.Api.Services;

/// <summary>
/// The API's realtime channel: the sockets clients keep open, every message broadcast to them as
/// JSON text, and the algorithm output the jobs write.
/// </summary>
public sealed partial class WebSocketHandler(ILogger<WebSocketHandler> logger)
{
    private readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();

    public AlgorithmOutputStore AlgorithmOutput { get; } = new();

    /// <summary>Each broadcast's JSON, handed to local listeners such as device push before it is sent.</summary>
    public event Action<byte[]>? Broadcasting;

    /// <summary>Keeps the socket until the client closes it; what the client sends is not read as commands.</summary>
    public async Task HandleAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        _sockets[id] = socket;
        NotifyClientHandlers(id, true);
        try
        {
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    break;
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            _sockets.TryRemove(id, out _);
            NotifyClientHandlers(id, false);
        }
    }

    /// <summary>Sends the message to every open socket; a socket that fails is dropped.</summary>
    public async Task BroadcastToAllAsync<T>(T message)
    {
        var payload = WelvoroJsonSerializer.SerializeToUtf8Bytes(message);
        Broadcasting?.Invoke(payload);
        foreach (var (id, socket) in _sockets)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(payload, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
            {
                logger.LogDebug(exception, "Dropping realtime socket {SocketId}", id);
                _sockets.TryRemove(id, out _);
            }
        }
    }
}
