/*
 * Wraps a WebSocket behind two interfaces so callers depend on them, not a concrete socket: a
 * factory supplies connections, and each connection can connect, send text, receive messages and
 * close.
 */
namespace Orders
{
    internal interface IWebSocketConnection : System.IDisposable
    {
        System.Net.WebSockets.WebSocketState State { get; }

        System.Threading.Tasks.Task ConnectAsync(System.Uri uri, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task SendAsync(string message, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Reads the next incoming message, returned as a WebSocketMessage rather than raw bytes.
        /// </summary>
        System.Threading.Tasks.Task<WebSocketMessage> AcceptAsync(System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task CloseAsync(System.Net.WebSockets.WebSocketCloseStatus closeStatus, string statusDescription, System.Threading.CancellationToken cancellationToken);
    }

    internal interface IWebSocketFactory
    {
        IWebSocketConnection CreateConnection();
    }
}
