using Orders;

namespace WebSocketClients;

/// <summary>
/// Factory that creates <see cref="WebSocketClient"/> connections.
/// </summary>
internal sealed class WebSocketClientFactory : IWebSocketFactory
{
    /// <summary>Shared stateless singleton.</summary>
    public static WebSocketClientFactory Instance { get; } = new WebSocketClientFactory();

    /// <inheritdoc/>
    public IWebSocketConnection CreateConnection() => new WebSocketClient();
}
