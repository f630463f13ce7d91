/*
 * Wraps one ClientWebSocket per instance: the constructor sets keep-alive and a User-Agent header,
 * ConnectAsync opens the socket through a static invoker shared by every instance, SendAsync
 * writes each string as one UTF-8 text frame, and AcceptAsync reassembles fragments into one
 * message. Fragments pass through a pooled buffer into a MemoryStream, capped at 1 MiB, and are
 * decoded with strict UTF-8. ResolveMessageType requires every fragment of a message to share one
 * text or binary type.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Orders;

namespace WebSocketClients;

/// <summary>
/// Default <see cref="IWebSocketConnection"/> implementation backed by
/// <see cref="System.Net.WebSockets.ClientWebSocket"/>.
/// Connects through a shared <see cref="System.Net.Http.SocketsHttpHandler"/> with redirects and
/// cookies disabled.
/// </summary>
internal sealed class WebSocketClient : IWebSocketConnection, System.IDisposable
{
    /// <summary>
    /// Throws DecoderFallbackException on invalid bytes instead of substituting characters;
    /// AcceptAsync turns that into a WebSocketException.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 =
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private const int ReceiveBufferSize = 16 * 1024;
    /// <summary>
    /// Counts assembled payload bytes: with 1,040,000 bytes stored, a 16,384-byte fragment makes
    /// 1,056,384, above 1,048,576, so the receive throws.
    /// </summary>
    private const int MaxMessageSize = checked(1024 * 1024);
    /// <summary>
    /// Static, so one handler serves every client; with redirects disabled, a redirect response to
    /// the handshake is not followed.
    /// </summary>
    private static readonly System.Net.Http.HttpMessageInvoker HttpInvoker =
        new System.Net.Http.HttpMessageInvoker(new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        });

    private readonly ClientWebSocket _socket = new ClientWebSocket();

    /// <summary>Creates a new client, configuring keep-alive intervals.</summary>
    public WebSocketClient()
    {
        // Runs before ConnectAsync because ClientWebSocket options cannot be changed once
        // connecting starts.
        ConfigureKeepAlive(_socket);
        _socket.Options.SetRequestHeader("User-Agent", "WELVORO.Alpaca/1.0");
    }

    internal static void ConfigureKeepAlive(ClientWebSocket socket)
    {
        System.ArgumentNullException.ThrowIfNull(socket);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>Current <see cref="WebSocketState"/> of the underlying socket.</summary>
    public WebSocketState State => _socket.State;

    /// <inheritdoc/>
    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => _socket.ConnectAsync(uri, HttpInvoker, cancellationToken);
    /// <inheritdoc/>
    public Task SendAsync(string message, CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(message);
        // The whole string is encoded up front and sent as a single final frame, with no size
        // limit on sending.
        return _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<WebSocketMessage> AcceptAsync(CancellationToken cancellationToken)
    {
        // The pool may return a larger array, and ReceiveAsync fills its full length, so one
        // fragment can exceed ReceiveBufferSize.
        byte[] rentedBuffer = ArrayPool<byte>.Shared.Rent(ReceiveBufferSize);
        try
        {
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                WebSocketReceiveResult webSocketReceiveResult = default;
                WebSocketMessageType? messageType = null;
                while (true)
                {
                    webSocketReceiveResult = await _socket.ReceiveAsync(new ArraySegment<byte>(rentedBuffer), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    // A close frame returns at once with an empty payload, dropping any fragments
                    // already gathered.
                    if (webSocketReceiveResult.MessageType == WebSocketMessageType.Close)
                        return new WebSocketMessage(webSocketReceiveResult.MessageType, string.Empty, webSocketReceiveResult.CloseStatus, webSocketReceiveResult.CloseStatusDescription);
                    // Stays null until the first data fragment; each later fragment must match it.
                    messageType = ResolveMessageType(messageType, webSocketReceiveResult.MessageType);
                    // Checked before writing, so the stream never grows past the limit.
                    if (memoryStream.Length + webSocketReceiveResult.Count > MaxMessageSize)
                        throw new Orders.WebSocketException($"WebSocket message from Alpaca exceeded the {MaxMessageSize} byte message limit.");
                    memoryStream.Write(rentedBuffer, 0, webSocketReceiveResult.Count);
                    if (!webSocketReceiveResult.EndOfMessage)
                        continue;
                    if (!messageType.HasValue)
                        throw new Orders.WebSocketException("Alpaca returned a message fragment without a message type.");
                    try
                    {
                        // GetBuffer avoids a copy; the length bound skips unused capacity. Binary
                        // messages are decoded as text too.
                        return new WebSocketMessage(messageType.Value, StrictUtf8.GetString(memoryStream.GetBuffer(), 0, checked((int)memoryStream.Length)));
                    }
                    catch (DecoderFallbackException innerException)
                    {
                        throw new Orders.WebSocketException("Alpaca sent a WebSocket text message that was not valid UTF-8. Binary frames are not supported.", innerException);
                    }
                }
            }
            finally
            {
                if (memoryStream != null)
                    memoryStream.Dispose();
            }
        }
        finally
        {
            // Runs on every exit, including close frames, exceptions and cancellation.
            ArrayPool<byte>.Shared.Return(rentedBuffer);
        }
    }
    /// <inheritdoc/>
    public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) => _socket.CloseAsync(closeStatus, statusDescription, cancellationToken);

    /// <inheritdoc/>
    public void Dispose() => _socket.Dispose();

    /// <summary>
    /// Returns current only for Text or Binary with no type change, e.g. Text after Text; a Binary
    /// fragment after Text throws.
    /// </summary>
    internal static WebSocketMessageType ResolveMessageType(WebSocketMessageType? previous, WebSocketMessageType current)
    {
        if (current != WebSocketMessageType.Text && current != WebSocketMessageType.Binary)
        {
            throw new Orders.WebSocketException($"Alpaca returned an unsupported WebSocket message type: {current}.");
        }
        if (previous.HasValue && previous.Value != current)
        {
            throw new Orders.WebSocketException($"WebSocket fragments switched message type from {previous.Value} to {current}.");
        }
        return current;
    }
}
