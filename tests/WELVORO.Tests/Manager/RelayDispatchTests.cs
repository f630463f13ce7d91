using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using WELVORO.BrokerManager.Models;
using WELVORO.BrokerManager.Serialization;
using WELVORO.BrokerManager.Services;
using WELVORO.Core.LiveBroker;
using Xunit;
using static WELVORO.Tests.Manager.BrokerRelayTests;

namespace WELVORO.Tests.Manager;

/// <summary>
/// The relay's request dispatch over the simulated venue's upstream factory, mapped as the
/// manager's Program maps it.
/// </summary>
public sealed class RelayDispatchTests : IAsyncLifetime, IRelayUpstreamClientFactory
{
    private WebApplication app = null!;
    private SimulatedRelayUpstreamClientFactory simulatedFactory = null!;
    private readonly List<string> upstreamCalls = [];
    private ClientWebSocket client = null!;
    private int requestNumber;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(this);
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        app = builder.Build();
        simulatedFactory = new SimulatedRelayUpstreamClientFactory(app.Services.GetRequiredService<ILoggerFactory>());
        app.UseWebSockets();
        app.MapGet("/metrics", (BrokerRelayService relay, RelayMonitorService monitor) => Results.Json(
            BrokerRelayMetricsResponse.Create(relay, monitor),
            BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse));
        app.Map("/ws", async (HttpContext context, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relay.CreateSession(socket);
            await relay.RunSessionAsync(session, context.RequestAborted);
        });
        await app.StartAsync();
        client = await ConnectClientAsync();
    }

    private async Task<ClientWebSocket> ConnectClientAsync()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new UriBuilder(app.Urls.First()) { Scheme = "ws", Path = "/ws" }.Uri, CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// Venue "recording" gets an upstream that records its calls and echoes each order as a fill
    /// event; every other venue goes to the manager's simulated venue factory.
    /// </summary>
    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request) =>
        request.ProviderId == "recording" ? RecordingUpstream.Create(upstreamCalls) : simulatedFactory.Create(request);

    public async Task DisposeAsync()
    {
        client.Dispose();
        await app.DisposeAsync();
    }

    /// <summary>
    /// The relay's refusals: a connect whose upstream cannot be built leaves no lease, an order on
    /// a lease the client does not hold is not sent, and an operation the relay does not serve is
    /// refused. (The simulated venue itself is built from a hidden-string table, so a connect with
    /// a full descriptor stops in the venue's constructor.)
    /// </summary>
    [Fact]
    public async Task TheRelayRefusesWhatItCannotServeAndKeepsNoLease()
    {
        var connect = await SendAsync("connect", null, LiveBrokerJson.SerializeToNode(new LiveBrokerConnectRequest
        {
            ProviderId = TradingVenueIds.Simulation,
            AccountId = 7,
            IsDemo = true
        }));
        Assert.Equal("BROKER_RELAY_REQUEST_FAILED", (string?)connect["errorCode"]);
        Assert.Contains("simulation descriptor", (string?)connect["error"]);
        Assert.Equal(0, (await MetricsAsync()).ActiveLeases);

        var order = await SendAsync("place_market_order", "lease-x", new JsonObject { ["symbolId"] = 1, ["side"] = 1, ["volume"] = 100 });
        Assert.Equal("BROKER_RELAY_LEASE_NOT_FOUND", (string?)order["errorCode"]);
        Assert.True((bool?)order["submissionNotSent"]);

        var unknown = await SendAsync("launch_rocket", "lease-x", null);
        Assert.Equal("BROKER_RELAY_OPERATION_NOT_SUPPORTED", (string?)unknown["errorCode"]);
    }

    /// <summary>
    /// Two clients on one account share one upstream: each gets its own lease, an order's fill
    /// reaches both leases as an event, and the upstream closes with the last lease.
    /// </summary>
    [Fact]
    public async Task LeasesOfOneAccountShareItsUpstreamUntilTheLastLeaves()
    {
        var connectPayload = LiveBrokerJson.SerializeToNode(new LiveBrokerConnectRequest { ProviderId = "recording", AccountId = 9 });
        var first = (string)(await SendAsync("connect", null, connectPayload))["payload"]!["leaseId"]!;
        using var other = await ConnectClientAsync();
        var second = (string)(await SendAsync("connect", null, connectPayload!.DeepClone(), other))["payload"]!["leaseId"]!;
        Assert.NotEqual(first, second);
        Assert.Equal((1, 2), ((await MetricsAsync()).ActiveSharedConnections, (await MetricsAsync()).ActiveLeases));

        var fill = await SendAsync("place_market_order", first, new JsonObject { ["symbolId"] = 1, ["side"] = 1, ["volume"] = 100 });
        Assert.Equal(ProtoOAExecutionType.OrderFilled, ProtoOAExecutionEvent.Parser.ParseFrom(Convert.FromBase64String((string)fill["payload"]!["dataBase64"]!)).ExecutionType);
        var otherEvent = JsonNode.Parse(await ReceiveTextAsync(other))!;
        Assert.Equal(("execution", second), ((string?)otherEvent["eventName"], (string?)otherEvent["leaseId"]));

        Assert.True((bool?)(await SendAsync("disconnect", first, null))["success"]);
        Assert.DoesNotContain("Dispose", upstreamCalls);
        await other.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // The shared connection is dropped from the table before its upstream is disposed.
        await WaitUntilAsync(() => Task.FromResult(upstreamCalls.Contains("Dispose")));
        Assert.Equal(0, (await MetricsAsync()).ActiveSharedConnections);
        Assert.Equal(["ConnectAsync", "PlaceMarketOrderAsync", "Dispose"], upstreamCalls);
    }

    /// <summary>Sends one request and returns its response, passing over the events between.</summary>
    private async Task<JsonNode> SendAsync(string operation, string? leaseId, JsonNode? payload, ClientWebSocket? socket = null)
    {
        socket ??= client;
        var requestId = "r" + ++requestNumber;
        await SendTextAsync(socket, new JsonObject
        {
            ["type"] = "request", ["requestId"] = requestId, ["operation"] = operation, ["leaseId"] = leaseId, ["payload"] = payload
        }.ToJsonString());
        while (true)
        {
            var message = JsonNode.Parse(await ReceiveTextAsync(socket))!;
            if ((string?)message["type"] == "response" && (string?)message["requestId"] == requestId)
                return message;
        }
    }

    private async Task<BrokerRelayMetricsResponse> MetricsAsync()
    {
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        return (await http.GetFromJsonAsync("/metrics", BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse))!;
    }

    /// <summary>An upstream that records the relay's calls to it; an order is answered and raised as a fill.</summary>
    public class RecordingUpstream : DispatchProxy
    {
        private List<string> calls = null!;
        private EventHandler<ProtoOAExecutionEvent>? executions;

        public static IRelayUpstreamClient Create(List<string> calls)
        {
            var upstream = DispatchProxy.Create<IRelayUpstreamClient, RecordingUpstream>();
            ((RecordingUpstream)(object)upstream).calls = calls;
            return upstream;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "add_ExecutionEventReceived":
                    executions += (EventHandler<ProtoOAExecutionEvent>)args![0]!;
                    return null;
                case "PlaceMarketOrderAsync":
                    var fill = new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderFilled };
                    executions?.Invoke(this, fill);
                    calls.Add(method.Name);
                    return Task.FromResult(fill);
                case "ConnectAsync" or "Dispose":
                    calls.Add(method.Name);
                    return method.Name == "Dispose" ? null : Task.CompletedTask;
                default:
                    return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }
}
