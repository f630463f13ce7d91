/*
 * Supports a background service for the platform economic calendar by validating the configured
 * endpoint and reading whole WebSocket messages. NormalizeEndpoint accepts only absolute URIs that
 * have a host and one of two schemes from ProviderCatalog, with no user info, query or fragment,
 * and it allows plain http only for loopback hosts. ReceiveMessageAsync joins frames into one text
 * message of at most 1 MiB.
 */
using WELVORO.Core.Configuration;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELVORO.Api.Services;

public sealed partial class PlatformEconomicCalendarClient : BackgroundService
{
    public const string HttpClientName = "platform-economic-calendar";
    private IHttpClientFactory _httpClientFactory;
    private IOptions<WelvoroConfiguration> _options;
    private PlatformEconomicCalendarCache _cache;
    private WebSocketHandler _webSocketHandler;
    private ILogger<PlatformEconomicCalendarClient> _logger;

    internal static Uri NormalizeEndpoint(string? value)
    {
        // A null value stays null after the trim, so the next check throws.
        string? trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out var endpoint)
            || string.IsNullOrWhiteSpace(endpoint.Host)
            || (endpoint.Scheme != Resources.ProviderCatalog.aVN() && endpoint.Scheme != Resources.ProviderCatalog.aVn())
            || !string.IsNullOrEmpty(endpoint.UserInfo)
            || !string.IsNullOrEmpty(endpoint.Query)
            || !string.IsNullOrEmpty(endpoint.Fragment))
        {
            throw new InvalidOperationException(Resources.ProviderCatalog.aVO());
        }

        // An IP literal is tested with IPAddress.IsLoopback, as for 127.0.0.1. A host name falls
        // back to Uri.IsLoopback, which accepts "localhost".
        if (endpoint.Scheme == Uri.UriSchemeHttp)
        {
            bool isLoopback = IPAddress.TryParse(endpoint.Host, out var address)
                ? IPAddress.IsLoopback(address)
                : endpoint.IsLoopback;
            if (!isLoopback)
            {
                throw new InvalidOperationException(Resources.ProviderCatalog.aVo());
            }
        }

        return new Uri(trimmed.TrimEnd('/') + Resources.ProviderCatalog.Cl(), UriKind.Absolute);
    }

    private async Task<byte[]?> ReceiveMessageAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // One 16 KiB buffer is reused for each frame, and frames accumulate in the stream until
        // EndOfMessage.
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the read with null and discards any partial message already
                // buffered.
                return null;
            }
            if (result.MessageType != WebSocketMessageType.Text)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.EIu());
            }
            // The size is checked before writing: 1,040,000 buffered bytes plus a 16,384-byte
            // frame exceeds 1,048,576, so the read throws instead of growing the stream.
            if (message.Length + result.Count > 1048576)
            {
                throw new InvalidDataException(Resources.ProviderCatalog.EIV());
            }
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return message.ToArray();
    }
}
