/*
 * Hosts the relay and monitor WebSocket endpoints and a metrics route on a loopback port, then
 * connects real WebSocket clients. The tests check request answers, per-client counters,
 * connection counts, the monitor's first snapshot, and the dropping of clients that break the
 * message rules. InitializeAsync builds and starts a new app before each test and DisposeAsync
 * stops it, so every test gets its own relay state. Shared helpers send and receive whole text
 * messages and poll the metrics route until a count settles, because disconnects are counted
 * asynchronously.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Serialization;
using WELVORO.BrokerManager.Services;
using Xunit;

namespace WELVORO.Tests.Manager;

/// <summary>
/// The relay and monitor WebSockets and the metrics route, with the relay and monitor services
/// registered and mapped the way the manager's Program maps them, on a loopback port.
/// </summary>
public sealed class BrokerRelayTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync and unset before it runs.
    /// </summary>
    private WebApplication app = null!;
    private Uri baseUri = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a free port; the bound address is read back from
        // app.Urls after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // With no logging providers, the host writes nothing to the test output.
        builder.Logging.ClearProviders();
        // The relay service resolves its upstream client factory from the container, so the
        // factory is registered before the relay.
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(sp => new CTraderRelayUpstreamClientFactory(sp.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        app = builder.Build();
        // WebSocket middleware is added before the endpoints are mapped, so AcceptWebSocketAsync
        // can upgrade their requests.
        app.UseWebSockets();
        app.MapGet("/metrics", (BrokerRelayService relay, RelayMonitorService monitor) => Results.Json(
            BrokerRelayMetricsResponse.Create(relay, monitor),
            BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse));
        // Each connection gets a relay session that lives until RunSessionAsync returns; the using
        // declarations dispose the session first and the socket after it.
        app.Map("/ws", async (HttpContext context, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relay.CreateSession(socket);
            // RequestAborted ends the session when the client goes away.
            await relay.RunSessionAsync(session, context.RequestAborted);
        });
        app.Map("/ws/monitor", async (HttpContext context, RelayMonitorService monitor, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = monitor.CreateSession(socket);
            // The monitor receives delegates, not values, so each snapshot it sends reads the
            // relay's current metrics and clients.
            await monitor.RunSessionAsync(session, relay.GetMonitorMetricsSnapshot, relay.GetMonitorClientsSnapshot, context.RequestAborted);
        });
        await app.StartAsync();
        // The first bound address, with its chosen port, is the base for both the HTTP and the
        // WebSocket URIs.
        baseUri = new Uri(app.Urls.First());
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    [Fact]
    public async Task ARelayClientIsCountedWhileConnectedAndItsRequestsAreAnswered()
    {
        using var client = await ConnectAsync("/ws");
        // Sends one connect request with id r1.
        await SendTextAsync(client, """{"type":"request","requestId":"r1","operation":"connect","payload":{}}""");

        // Only the request id of the answer is checked.
        var answer = JsonNode.Parse(await ReceiveTextAsync(client))!;
        Assert.Equal("r1", (string?)answer["requestId"]);
        var metrics = await GetMetricsAsync();
        Assert.Equal(1, metrics.ConnectedRelayClients);
        var info = Assert.Single(app.Services.GetRequiredService<BrokerRelayService>().GetMonitorClientsSnapshot());
        // The relay counts the single inbound message on this client.
        Assert.Equal(1, info.MessagesReceived);

        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // The disconnect is counted asynchronously, so the metric is polled until it reaches zero.
        await WaitUntilAsync(async () => (await GetMetricsAsync()).ConnectedRelayClients == 0);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"type":"event","requestId":"r1","operation":"connect"}""")]
    [InlineData("""{"type":"request","requestId":"r1","operation":" "}""")]
    [InlineData("binary")]
    [InlineData("byte order mark")]
    [InlineData("invalid utf-8")]
    [InlineData("over one MiB")]
    public async Task ARelayClientThatBreaksTheEnvelopeRulesIsDropped(string message)
    {
        using var client = await ConnectAsync("/ws");
        // Each named case becomes raw bytes and a frame type; any other string is sent as UTF-8
        // text.
        var (bytes, type) = message switch
        {
            "binary" => (new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary),
            "byte order mark" => (Encoding.UTF8.GetPreamble().Concat("{}"u8.ToArray()).ToArray(), WebSocketMessageType.Text),
            "invalid utf-8" => (new byte[] { 0x7B, 0xC3, 0x28, 0x7D }, WebSocketMessageType.Text),
            "over one MiB" => (Enumerable.Repeat((byte)' ', BrokerRelayClientSession.MaxInboundMessageBytes + 1).ToArray(), WebSocketMessageType.Text),
            _ => (Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text),
        };
        await client.SendAsync(bytes, type, true, CancellationToken.None);

        // When the server drops the client, ReceiveTextAsync sees either a close frame or a broken
        // connection, and both arrive as a WebSocketException.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => ReceiveTextAsync(client));
        await WaitUntilAsync(async () => (await GetMetricsAsync()).ConnectedRelayClients == 0);
    }

    [Fact]
    public async Task AMonitorReceivesTheRelaySnapshotAndIsCounted()
    {
        using var relayClient = await ConnectAsync("/ws");
        // The relay client is counted first, so the monitor's first snapshot includes it.
        await WaitUntilAsync(async () => (await GetMetricsAsync()).ConnectedRelayClients == 1);
        using var monitor = await ConnectAsync("/ws/monitor");

        // The first monitor message is the snapshot; both connection counts in it already include
        // this monitor and the relay client.
        var snapshot = JsonNode.Parse(await ReceiveTextAsync(monitor))!;
        Assert.Equal("snapshot", (string?)snapshot["eventType"]);
        Assert.Equal(1, (int?)snapshot["metrics"]!["connectedRelayClients"]);
        Assert.Equal(1, (int?)snapshot["metrics"]!["connectedMonitorClients"]);
        Assert.Single(snapshot["clients"]!.AsArray());
        Assert.Equal(1, (await GetMetricsAsync()).ConnectedMonitorClients);
    }

    private async Task<ClientWebSocket> ConnectAsync(string path)
    {
        var client = new ClientWebSocket();
        // The HTTP base address is rewritten to the ws scheme and combined with the path.
        await client.ConnectAsync(new Uri(new UriBuilder(baseUri) { Scheme = "ws" }.Uri, path), CancellationToken.None);
        return client;
    }

    private async Task<BrokerRelayMetricsResponse> GetMetricsAsync()
    {
        // Creates a new client for each call and reads the metrics through the same
        // source-generated JSON context the route writes with.
        using var http = new HttpClient { BaseAddress = baseUri };
        return (await http.GetFromJsonAsync("/metrics", BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse))!;
    }

    /// <summary>
    /// Sends the whole text as one final frame.
    /// </summary>
    internal static Task SendTextAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    internal static async Task<string> ReceiveTextAsync(WebSocket socket)
    {
        // A ten-second limit stops a missing reply from hanging the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        // Fragments are appended until EndOfMessage, so a message larger than the 64 KiB buffer
        // still arrives whole.
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            // A close frame is turned into a WebSocketException, so callers see a dropped
            // connection as an exception.
            if (result.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    internal static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Polls up to 100 times, 50 ms apart (about five seconds), then asserts once more, so a
        // condition that never holds fails the test.
        for (var attempt = 0; attempt < 100 && !await condition(); attempt++)
            await Task.Delay(50);
        Assert.True(await condition());
    }
}
