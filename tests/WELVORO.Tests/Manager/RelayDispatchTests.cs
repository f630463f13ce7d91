using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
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
public sealed class RelayDispatchTests : IAsyncLifetime
{
    private WebApplication app = null!;
    private ClientWebSocket client = null!;
    private int requestNumber;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(sp => new SimulatedRelayUpstreamClientFactory(sp.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        app = builder.Build();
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
        client = new ClientWebSocket();
        await client.ConnectAsync(new Uri(new UriBuilder(app.Urls.First()) { Scheme = "ws", Path = "/ws" }.Uri.ToString()), CancellationToken.None);
    }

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

    /// <summary>Sends one request and returns its response, passing over the events between.</summary>
    private async Task<JsonNode> SendAsync(string operation, string? leaseId, JsonNode? payload)
    {
        var requestId = "r" + ++requestNumber;
        await SendTextAsync(client, new JsonObject
        {
            ["type"] = "request", ["requestId"] = requestId, ["operation"] = operation, ["leaseId"] = leaseId, ["payload"] = payload
        }.ToJsonString());
        while (true)
        {
            var message = JsonNode.Parse(await ReceiveTextAsync(client))!;
            if ((string?)message["type"] == "response" && (string?)message["requestId"] == requestId)
                return message;
        }
    }

    private async Task<BrokerRelayMetricsResponse> MetricsAsync()
    {
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        return (await http.GetFromJsonAsync("/metrics", BrokerManagerJsonSerializerContext.Default.BrokerRelayMetricsResponse))!;
    }
}
