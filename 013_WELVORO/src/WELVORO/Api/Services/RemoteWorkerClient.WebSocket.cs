/*
 * Opens a WebSocket session on the same host and port as the shared `_http` client and sends the
 * session id in a key/value envelope. It then reads text messages, joins their fragments, decodes
 * each one and passes results to `handleMessage` once the server has acknowledged the session. The
 * other two methods send a PUT for a session's fixed-risk update, with 404 mapped to null, and
 * upload a stream through `PostForImportAsync`. All of them use `_http` for the address, timeout
 * and JSON options.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class RemoteWorkerClient : IDisposable
{
    async Task RunWebSocketSessionAsync(string sessionId, string key, Func<string, string> transform, Func<byte[], Task> handleMessage, CancellationToken cancellationToken) {
        Uri uri = _http.BaseAddress;
        // The scheme is picked by whether the base address is https; the port is kept and the path
        // is replaced.
        Uri uri2 = new UriBuilder(uri) {
            Scheme = uri.Scheme == Uri.UriSchemeHttps ? Resources.ProviderCatalog.EIs() : Resources.ProviderCatalog.EIS(),
            Port = uri.Port,
            Path = Resources.ProviderCatalog.BzB()
        }.Uri;
        using HttpMessageInvoker http = new HttpMessageInvoker(new SocketsHttpHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        });
        using ClientWebSocket socket = new ClientWebSocket();
        ClientWebSocket socket2 = socket;
        // A new `HttpMessageInvoker` does not carry the client's default headers, so the
        // Authorization value is copied onto the handshake by hand.
        AuthenticationHeaderValue authorization = _http.DefaultRequestHeaders.Authorization;
        if (authorization != null) {
            socket2.Options.SetRequestHeader(Resources.ProviderCatalog.DRP(), authorization.ToString());
        }
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20.0);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(20.0);
        using (CancellationTokenSource connectToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
            // The connect is limited to `_http.Timeout`, and the linked source still lets the
            // caller's token cancel it.
            connectToken.CancelAfter(_http.Timeout);
            await socket.ConnectAsync(uri2, http, connectToken.Token).ConfigureAwait(continueOnCapturedContext: false);
        }
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new KeyValueEnvelope<string, string>(Resources.ProviderCatalog.EIT(), sessionId)).AsMemory(), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        using CancellationTokenSource receiveCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer starts here and covers all receives until the acknowledgment arrives, not each
        // receive on its own.
        receiveCancellation.CancelAfter(_http.Timeout);
        byte[] receiveBuffer = new byte[16384];
        using MemoryStream payload = new MemoryStream();
        bool accepted = false;
        while (true) {
            // Before acceptance, the call uses the timed token; after acceptance, it uses only the
            // caller's token.
            ValueWebSocketReceiveResult receive = await socket.ReceiveAsync(receiveBuffer.AsMemory(), accepted ? cancellationToken : receiveCancellation.Token).ConfigureAwait(continueOnCapturedContext: false);
            // A Close frame ends the session normally, without throwing.
            if (receive.MessageType == WebSocketMessageType.Close) {
                break;
            }
            // Binary frames are rejected, and so is a message above 16 MiB. For example,
            // 16,770,000 buffered bytes plus a 16,384-byte frame would exceed the limit.
            if (receive.MessageType != WebSocketMessageType.Text || payload.Length + receive.Count > 16777216L) {
                throw new InvalidDataException(Resources.ProviderCatalog.EMj());
            }
            payload.Write(receiveBuffer, 0, receive.Count);
            if (!receive.EndOfMessage) {
                continue;
            }
            // `GetBuffer` exposes the stream's backing array, so only the first `Length` bytes are
            // passed on.
            byte[] responseMessage = PayloadCodec.DecodeSessionMessage(payload.GetBuffer().AsMemory(0, checked((int)payload.Length)), sessionId, key, transform, out var acknowledged);
            if (acknowledged && !accepted) {
                accepted = true;
                // The acknowledgment switches off the handshake timeout, so the session then runs
                // until Close or cancellation.
                receiveCancellation.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
            }
            // The buffer is reset after each complete message, so the next message starts empty.
            payload.SetLength(0L);
            // Messages that arrive before the acknowledgment, or that decode to null, are dropped.
            if (!accepted || responseMessage == null) {
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            await handleMessage(responseMessage).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    async Task<LiveFixedRiskUpdateResponse?> UpdateLiveFixedRiskAsync(string sessionId, LiveFixedRiskUpdateRequest request, CancellationToken cancellationToken) {
        using HttpResponseMessage response = await WelvoroJsonSerializer.PutAsJsonAsync(_http, Resources.ProviderCatalog.ELn() + sessionId + Resources.ProviderCatalog.EMX(), request, WriteJsonOptions, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // A 404 returns null instead of throwing, while other failure codes throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await WelvoroJsonSerializer.ReadFromJsonAsync<LiveFixedRiskUpdateResponse>(response.Content, ReadJsonOptions, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    async Task<HistoricalDataSyncImportResponse> ImportHistoricalDataAsync(Stream source, CancellationToken cancellationToken)
    {
        using StreamContent content = new StreamContent(source);
        content.Headers.ContentType = new MediaTypeHeaderValue(Resources.ProviderCatalog.DBj());
        // Disposing the `StreamContent` also disposes `source`. A null response body becomes an
        // `InvalidOperationException`.
        return (await PostForImportAsync(Resources.ProviderCatalog.EKr(), content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) ?? throw new InvalidOperationException(Resources.ProviderCatalog.AXH());
    }
}
