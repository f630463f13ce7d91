using System.Net.WebSockets;

namespace Orders;

/// <summary>
/// A single message read from an Alpaca WebSocket connection.
/// Returned by <see cref="IWebSocketConnection.AcceptAsync(System.Threading.CancellationToken)"/>.
/// </summary>
/// <param name="MessageType"><see cref="WebSocketMessageType.Text"/>, <see cref="WebSocketMessageType.Binary"/> or <see cref="WebSocketMessageType.Close"/>.</param>
/// <param name="Payload">UTF-8 decoded message body; empty for close frames.</param>
/// <param name="CloseStatus">Present when <paramref name="MessageType"/> is <see cref="WebSocketMessageType.Close"/>.</param>
/// <param name="CloseStatusDescription">Close reason string from the server; may be <see langword="null"/>.</param>
internal readonly record struct WebSocketMessage(
    WebSocketMessageType MessageType,
    string Payload,
    WebSocketCloseStatus? CloseStatus = null,
    string? CloseStatusDescription = null);
