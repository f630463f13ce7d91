/*
 * Opens a TLS 1.3 session to a cTrader endpoint by letting a remote connect service drive the
 * handshake over a WebSocket, and trades OAuth authorization codes for tokens over HTTPS. In
 * OpenAsync the service is first sent a JSON request naming the installation credential, client id
 * and broker host and port. Binary messages from the service are then written to the broker socket
 * while SocketRelay forwards the broker's replies back, until a text message arrives with the
 * cipher suite and both traffic secrets. The socket is then wrapped in a record stream and checked
 * with a version probe. Service failures surface as CTraderConnectException codes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace WELVORO.CTrader.Api.Connect;

public sealed partial class CTraderConnectClient : ICTraderConnectAuthority
{
    /// <summary>
    /// Size caps in bytes: 64 KiB for each binary relay message from the service, and 1 MiB for
    /// text messages, probe frames and the relayed handshake transcript.
    /// </summary>
    private const int MaxServerHelloBytes = 65536;
    private const int MaxMessageBytes = 1048576;

    /// <summary>
    /// Deadline for the WebSocket connect plus the whole handoff; it starts only after the
    /// credential provider has answered.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    private readonly Uri _serverBaseUri;
    /// <summary>
    /// Called once per OpenAsync and once per code exchange, so each operation reads the credential
    /// afresh.
    /// </summary>
    private readonly Func<CancellationToken, Task<CTraderConnectCredential>> _credentials;
    private readonly string _expectedClientId;
    private readonly ILogger? _logger;
    /// <summary>
    /// Factory for the service socket; tests can inject their own, otherwise ConnectWebSocketAsync
    /// is used.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<WebSocket>> _connectWebSocket;
    private readonly HttpClient _httpClient;

    public CTraderConnectClient(
        Uri serverBaseUri,
        Func<CancellationToken, Task<CTraderConnectCredential>> credentials,
        string expectedClientId,
        ILogger? logger = null,
        Func<Uri, CancellationToken, Task<WebSocket>>? connectWebSocket = null,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(serverBaseUri);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedClientId);

        // Plain HTTP is refused unless the host is loopback, so credentials and traffic secrets
        // cross the network only under TLS.
        if (serverBaseUri.Scheme != Uri.UriSchemeHttps && !serverBaseUri.IsLoopback)
            throw new ArgumentException("The connect service base URI must use HTTPS unless it is a loopback test server.", nameof(serverBaseUri));
        _serverBaseUri = serverBaseUri;
        _credentials = credentials;
        _expectedClientId = expectedClientId.Trim();
        _logger = logger;
        _connectWebSocket = connectWebSocket ?? ConnectWebSocketAsync;
        // A caller-supplied HttpClient keeps its own timeout; only the default one gets 30
        // seconds.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public string ExpectedClientId => _expectedClientId;

    public async Task<Stream> OpenAsync(
        Stream tcp,
        string host,
        int port,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tcp);

        // Linked to the caller's token so that either the caller or the deadline can cancel the
        // handshake.
        using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = handshakeTimeout.Token;
        var credential = await PublicCredentialsAsync(ct).ConfigureAwait(false);
        // Armed after credentials are fetched, so a slow credential provider does not use up the
        // handoff deadline.
        handshakeTimeout.CancelAfter(ConnectTimeout);
        WebSocket connected;
        try
        {
            connected = await _connectWebSocket(ServerHelloUri(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
        {
            // Only transport errors are wrapped here; a cancellation from the caller or the
            // deadline passes through unchanged.
            throw new CTraderConnectException("OAuthExchangeFailed", "The connect service exchange failed.", ex);
        }
        using var webSocket = connected;
        try
        {
            return await OpenAsync(webSocket, tcp, credential, host, port, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (handshakeTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new CTraderConnectException("AuthorityTimeout", "The connect service did not complete the TLS handoff before the deadline.");
        }
        catch (WebSocketException ex)
        {
            throw new CTraderConnectException("AuthorityTransportFailed", "The connect service became unavailable before the TLS handoff completed.", ex);
        }
        finally
        {
            // The socket is closed politely only while it can still send; a failed or slow close
            // (over 2 seconds) falls back to Abort so that disposal never hangs.
            if (webSocket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try
                {
                    using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bridge handoff complete", closeTimeout.Token)
                        .ConfigureAwait(false);
                }
                catch
                {
                    webSocket.Abort();
                }
            }
        }
    }

    /// <summary>
    /// Runs the TLS 1.3 handshake with the broker through the connect service: the service is
    /// told the installation, client and broker endpoint; binary messages from the service are
    /// written to the broker socket while the broker's bytes are relayed back, until the service
    /// sends its JSON result with the cipher suite and both traffic secrets. The socket is then
    /// wrapped in a record stream and checked with a version probe.
    /// </summary>
    private async Task<Stream> OpenAsync(
        WebSocket webSocket,
        Stream tcp,
        CTraderConnectCredential credential,
        string host,
        int port,
        CancellationToken ct)
    {
        // The opening request goes as one text frame of JSON; any later text frame from the
        // service is taken to be the final result.
        await SendProto(webSocket, JsonContent(w =>
        {
            w.WriteNumber("protocolVersion", CTraderConnect.ProtocolVersion);
            w.WriteString("installationId", credential.InstallationId);
            w.WriteString("credential", credential.Credential);
            w.WriteString("clientId", _expectedClientId);
            w.WriteString("host", host);
            w.WriteNumber("port", port);
        }), ct).ConfigureAwait(false);

        // The relay starts reading broker bytes at once, so the broker's handshake replies flow
        // back while service messages are still being forwarded.
        var relay = new SocketRelay(tcp, webSocket);
        var relayed = relay.ReceiveChunksAsync(ct);
        JsonDocument result;
        while (true)
        {
            // A fresh 16 KiB receive buffer per message; ReceiveMessageAsync joins fragments, so
            // one message can be larger than this buffer.
            var message = await ReceiveMessageAsync(webSocket, new byte[16384], ct).ConfigureAwait(false);
            if (message.Type == WebSocketMessageType.Close)
                throw new CTraderConnectException("AuthorityTransportFailed", "The connect service closed before completing the TLS handoff.");
            if (message.Type == WebSocketMessageType.Binary)
            {
                // Each binary message is raw TLS handshake bytes for the broker and is written
                // unchanged.
                await tcp.WriteAsync(message.Buffer, ct).ConfigureAwait(false);
                continue;
            }

            // Unreadable JSON becomes AuthorityProtocolFailed through ParseJson.
            result = ParseJson(message.Buffer);
            break;
        }

        using var _ = result;
        // Stops the relay loop; the read it still has in flight is handed back instead of being
        // forwarded.
        relay.SignalCompletion();
        var (_, pendingRead, _) = await relayed.ConfigureAwait(false);
        var root = result.RootElement;
        // A string "code" property marks an error body; GetString ignores a non-string code, so
        // such a body goes on to the secrets check.
        if (GetString(root, "code") is not null)
            throw ErrorFromBody(root, "the TLS handoff");
        if (!root.TryGetProperty("client", out var client) || !root.TryGetProperty("server", out var server))
            throw new CTraderConnectException("AuthorityProtocolFailed", "The connect service result is missing its traffic secrets.");
        // Records the broker sent before the handoff ended would belong to the record stream; none
        // are expected, since the broker speaks only after the first request.
        if (pendingRead is { IsCompleted: true, Result: > 0 })
            throw new CTraderConnectException("AuthorityProtocolFailed", "cTrader sent data before the TLS handoff completed.");

        // The "client" object keys the outgoing direction and the "server" object keys the
        // incoming one.
        var stream = new Tls13RecordStream(tcp, ParseTrafficKeys(client), ParseTrafficKeys(server));
        // Sending and reading the probe proves that both sets of keys match what the broker
        // derived before the stream is handed out.
        await stream.WriteAsync(BuildVersionRequestFrame(), ct).ConfigureAwait(false);
        await ReadVersionResponseAsync(stream, ct).ConfigureAwait(false);
        _logger?.LogDebug("cTrader connect handoff complete for {Host}:{Port}.", host, port);
        return stream;
    }

    /// <summary>
    /// Forwards an OAuth authorization code together with the installation credential to the
    /// service's oauth/token endpoint and returns the access and refresh tokens it issues.
    /// </summary>
    public async Task<CTraderOAuthTokens> ExchangeAuthorizationCodeAsync(
        string redirectUri,
        string code,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        var credential = await PublicCredentialsAsync(cancellationToken).ConfigureAwait(false);
        var body = JsonContent(w =>
        {
            w.WriteString("installationId", credential.InstallationId);
            w.WriteString("credential", credential.Credential);
            w.WriteString("redirectUri", redirectUri);
            w.WriteString("code", code);
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_serverBaseUri, "oauth/token"));
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is wrapped; a timeout or cancellation propagates as
            // OperationCanceledException.
            response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new CTraderConnectException("OAuthExchangeFailed", "The connect service exchange failed.", ex);
        }
        using var _ = response;

        // The body is read and parsed even for error statuses, so that a JSON error body can
        // supply its own code and message.
        byte[] responseBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(responseBytes);
        }
        catch (JsonException jsonException)
        {
            throw new CTraderConnectException(
                "AuthorityProtocolFailed",
                $"The connect service returned an unreadable OAuth response (HTTP {(int)response.StatusCode}).",
                jsonException);
        }
        using var __ = doc;
        var root = doc.RootElement;
        if (!response.IsSuccessStatusCode)
            throw ErrorFromBody(root, $"HTTP {(int)response.StatusCode}");

        string? accessToken = GetString(root, "accessToken");
        string? refreshToken = GetString(root, "refreshToken");
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
            throw new CTraderConnectException("AuthorityProtocolFailed", "The connect service returned an incomplete OAuth token set.");

        // A missing or non-integer expiresAt gives 0 rather than failing the exchange.
        long expiresAt = root.TryGetProperty("expiresAt", out var exp) && exp.TryGetInt64(out long e) ? e : 0;
        return new CTraderOAuthTokens(accessToken, refreshToken, expiresAt);
    }

    /// <summary>
    /// Builds a length-prefixed ProtoMessage frame carrying an empty version request under a fixed
    /// client message id, which ReadVersionResponseAsync matches later.
    /// </summary>
    internal static byte[] BuildVersionRequestFrame()
    {
        byte[] message = new ProtoMessage
        {
            PayloadType = (uint)ProtoOAPayloadType.ProtoOaVersionReq,
            Payload = new ProtoOAVersionReq().ToByteString(),
            ClientMsgId = "connect-version-probe"
        }.ToByteArray();
        // Frame layout: a 4-byte big-endian length, then the message; a 10-byte message gives a
        // 14-byte frame starting 00 00 00 0A.
        byte[] frame = new byte[4 + message.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, message.Length);
        message.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>
    /// Reads frames until one is not a heartbeat, then requires it to be the version response to
    /// the probe.
    /// </summary>
    private static async Task ReadVersionResponseAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        ProtoMessage message;
        do
        {
            await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadInt32BigEndian(header);
            // Only lengths from 1 to 1 MiB are accepted, so a corrupt header cannot force a huge
            // allocation.
            if (length <= 0 || length > MaxMessageBytes)
                throw new CTraderConnectException("AuthorityProtocolFailed", "cTrader returned an invalid ProtoMessage frame length.");
            byte[] payload = new byte[length];
            await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
            message = ProtoMessage.Parser.ParseFrom(payload);
        }
        while (message.PayloadType == (uint)ProtoPayloadType.HeartbeatEvent);

        uint payloadType = message.PayloadType;
        // Both the common and the Open API error payload types count as a rejection.
        bool isError = payloadType == (uint)ProtoPayloadType.ErrorRes
            || payloadType == (uint)ProtoOAPayloadType.ProtoOaErrorRes;
        if (isError)
            throw new CTraderConnectException("AuthorityProtocolFailed", "cTrader rejected the ProtoOAVersionReq probe.");

        bool isVersionResponse = message.ClientMsgId == "connect-version-probe"
            && message.PayloadType == (uint)ProtoOAPayloadType.ProtoOaVersionRes;
        if (!isVersionResponse)
            throw new CTraderConnectException(
                "AuthorityProtocolFailed",
                $"cTrader answered the version probe with payload type {message.PayloadType}.");
    }

    /// <summary>
    /// Builds one direction's keys from a JSON object that must hold a numeric "suite" that fits in
    /// 16 bits and a base64 "serverHelloRecord".
    /// </summary>
    private static Tls13TrafficKeys ParseTrafficKeys(JsonElement root)
    {
        JsonElement suiteProperty;
        if (!root.TryGetProperty("suite", out suiteProperty) ||
            !suiteProperty.TryGetUInt16(out ushort suite))
            throw new CTraderConnectException(
                "AuthorityProtocolFailed",
                "The connect service ServerHello record is missing its TLS cipher suite.");

        string? serverHelloBase64 = GetString(root, "serverHelloRecord");
        if (string.IsNullOrEmpty(serverHelloBase64))
            throw new CTraderConnectException(
                "AuthorityProtocolFailed",
                "The connect service ServerHello record is missing its TLS handshake bytes.");
        var serverHello = Convert.FromBase64String(serverHelloBase64);
        try
        {
            // Unsupported suites or malformed ServerHello bytes raised by the key type become
            // AuthorityProtocolFailed carrying its message.
            return new Tls13TrafficKeys(suite, serverHello);
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            throw new CTraderConnectException("AuthorityProtocolFailed", ex.Message, ex);
        }
        finally
        {
            // Clears the decoded ServerHello bytes on success and on failure alike.
            CryptographicOperations.ZeroMemory(serverHello);
        }
    }

    /// <summary>
    /// Gets the installation credential and requires both of its parts to be non-blank.
    /// </summary>
    private async Task<CTraderConnectCredential> PublicCredentialsAsync(CancellationToken cancellationToken)
    {
        CTraderConnectCredential credential;
        try
        {
            credential = await _credentials(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CTraderConnectException(
                "OAuthMissingOrInvalid",
                ex.Message,
                ex);
        }

        if (credential is not null
            && !string.IsNullOrWhiteSpace(credential.InstallationId)
            && !string.IsNullOrWhiteSpace(credential.Credential))
            return credential;

        throw new CTraderConnectException(
            "OAuthMissingOrInvalid",
            "The connect service credential provider returned no installation credential.");
    }

    /// <summary>
    /// Resolves "ws/gateway" against the base URI and swaps the scheme to wss for HTTPS or ws for
    /// loopback HTTP; a base path without a trailing slash has its last segment replaced by
    /// standard relative resolution.
    /// </summary>
    private Uri ServerHelloUri()
    {
        string scheme = _serverBaseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var builder = new UriBuilder(new Uri(_serverBaseUri, "ws/gateway"))
        {
            Scheme = scheme
        };
        return builder.Uri;
    }

    private static async Task<WebSocket> ConnectWebSocketAsync(Uri uri, CancellationToken cancellationToken)
    {
        var client = new ClientWebSocket();
        try
        {
            // 15-second keep-alive pings keep the socket active while the handshake waits on the
            // broker.
            client.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            await client.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            // Disposes the half-built client so that a failed connect leaves no socket behind.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Prefers the code and message from the body; each one missing falls back on its own, the
    /// message naming the failed step.
    /// </summary>
    private static CTraderConnectException ErrorFromBody(JsonElement body, string fallback)
    {
        string code = GetString(body, "code") ?? "AuthorityProtocolFailed";
        string message = GetString(body, "message") ?? "The connect service refused the OAuth exchange with " + fallback + ".";
        return new CTraderConnectException(code, message);
    }

    private static async Task SendProto(WebSocket webSocket, byte[] data, CancellationToken ct)
    {
        await webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives one message and expects JSON: a close gives null and a binary message is rejected.
    /// </summary>
    private static async Task<JsonDocument?> ReceiveJsonDocument(WebSocket webSocket, CancellationToken ct)
    {
        var result = await ReceiveMessageAsync(webSocket, new byte[4096], ct).ConfigureAwait(false);
        if (result.Type == WebSocketMessageType.Close)
            return null;
        if (result.Type != WebSocketMessageType.Text)
            throw new CTraderConnectException("AuthorityProtocolFailed", "The connect service returned an unexpected WebSocket close.");
        return ParseJson(result.Buffer);
    }

    /// <summary>
    /// Joins fragments into one message up to EndOfMessage; a close at any point returns an empty
    /// buffer and drops the fragments already received.
    /// </summary>
    private static async Task<(WebSocketMessageType Type, byte[] Buffer)> ReceiveMessageAsync(
        WebSocket webSocket, byte[] buffer, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return (WebSocketMessageType.Close, Array.Empty<byte>());
            ms.Write(buffer, 0, result.Count);
            if (result.MessageType == WebSocketMessageType.Text)
            {
                // Text messages may reach 1 MiB; the check runs after each fragment, so the total
                // can pass the cap by at most one buffer before it fails.
                if (ms.Length > MaxMessageBytes)
                    throw new CTraderConnectException("AuthorityProtocolFailed", "The connect service message exceeded the size limit.");
            }
            else if (ms.Length > MaxServerHelloBytes)
            {
                // Binary (relay) messages are held to the 64 KiB cap.
                throw new CTraderConnectException("AuthorityProtocolFailed", "The bridge relay E2E adapter returned too much ServerHello data.");
            }
        }
        while (!result.EndOfMessage);
        // The type reported is the one on the last fragment.
        return (result.MessageType, ms.ToArray());
    }

    private static JsonDocument ParseJson(byte[] bytes)
    {
        try
        {
            return JsonDocument.Parse(bytes);
        }
        catch (JsonException ex)
        {
            throw new CTraderConnectException("AuthorityProtocolFailed", "The connect service returned an unreadable JSON message.", ex);
        }
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var prop)
            && prop.ValueKind == JsonValueKind.String)
            return prop.GetString();
        return null;
    }

    /// <summary>
    /// Writes one JSON object whose properties come from the callback and returns its UTF-8 bytes.
    /// </summary>
    private static byte[] JsonContent(Action<Utf8JsonWriter> writer)
    {
        using var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray; otherwise buffered output could
        // be missing.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            writer(w);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Pumps bytes from the broker socket to the service as binary messages until told to stop,
    /// keeping a copy of everything relayed.
    /// </summary>
    private sealed class SocketRelay
    {
        private Stream _tcp;
        private WebSocket _socket;
        private readonly TaskCompletionSource _completion;
        private readonly MemoryStream _transcript;

        public SocketRelay(Stream tcp, WebSocket socket)
        {
            _tcp = tcp;
            _socket = socket;
            // Continuations run asynchronously so that SignalCompletion does not run the relay
            // loop on the caller's thread.
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _transcript = new MemoryStream();
        }

        public void SignalCompletion()
        {
            _completion.TrySetResult();
        }

        public async Task<(byte[] Transcript, Task<int>? PendingRead, byte[]? PendingBuffer)> ReceiveChunksAsync(CancellationToken cancellationToken)
        {
            // Yields first so that ReceiveChunksAsync returns a task at once and the caller can
            // enter its receive loop.
            await Task.Yield();
            try
            {
                return await RelayChunksAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any relay failure aborts the service socket, which makes the pending receive in
                // OpenAsync fail as well instead of waiting forever.
                _socket.Abort();
                throw;
            }
        }

        private async Task<(byte[] Transcript, Task<int>? PendingRead, byte[]? PendingBuffer)> RelayChunksAsync(CancellationToken cancellationToken)
        {
            while (!_completion.Task.IsCompleted)
            {
                byte[] buffer = new byte[16384];
                // The read is not tied to the token, so it can remain pending and be returned to
                // the caller once completion wins the race.
                Task<int> read = _tcp.ReadAsync(buffer.AsMemory(), CancellationToken.None).AsTask();
                Task winner = await Task.WhenAny(read, _completion.Task).ConfigureAwait(false);
                if (winner != read)
                    return (_transcript.ToArray(), read, buffer);

                int count = await read.ConfigureAwait(false);
                // A zero-byte read means the broker closed the connection mid-handshake.
                if (count == 0)
                    throw new CTraderConnectException("AuthorityTransportFailed", "cTrader closed before completing the TLS 1.3 handshake.");
                _transcript.Write(buffer, 0, count);
                // Caps the transcript at 1 MiB so that a broker streaming data without end cannot
                // grow memory without limit.
                if (_transcript.Length > MaxMessageBytes)
                    throw new CTraderConnectException("AuthorityProtocolFailed", "The TLS handshake transcript exceeded the size limit.");
                await _socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, cancellationToken)
                    .ConfigureAwait(false);
            }
            return (_transcript.ToArray(), null, null);
        }
    }
}
