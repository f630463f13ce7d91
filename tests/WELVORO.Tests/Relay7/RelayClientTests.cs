/*
 * Runs a broker manager relay in process on a loopback port and drives the API's relay client
 * against it over the /ws WebSocket. The test class itself is the IRelayUpstreamClientFactory the
 * relay uses, so every upstream connect lands in Create. Create throws for provider "refused" and
 * otherwise returns a recording upstream that appends each call name to upstreamCalls. xUnit
 * builds a new instance per test, so each test gets its own manager and its own call list.
 * InitializeAsync must finish before Factory reads manager.Urls.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenAPI.Net;
using WELVORO.Api.Services;
using WELVORO.BrokerManager.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Tests.Api;
using WELVORO.Tests.Manager;
using Xunit;

namespace WELVORO.Tests.Relay7;

/// <summary>The API's relay client to the broker manager's relay (part 018), mapped as the manager's Program maps it.</summary>
public sealed class RelayClientTests : IAsyncLifetime, IRelayUpstreamClientFactory
{
    private WebApplication manager = null!;
    /// <summary>
    /// Filled by the recording upstream in call order; the first test compares the whole sequence.
    /// </summary>
    private readonly List<string> upstreamCalls = [];

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; manager.Urls then reports the real one.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        // Registering this instance routes the relay's upstream connects back to Create.
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(this);
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        manager = builder.Build();
        // UseWebSockets has to come before the /ws handler runs, or AcceptWebSocketAsync has no
        // upgrade to accept.
        manager.UseWebSockets();
        manager.Map("/ws", async (HttpContext context, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The session lives until RunSessionAsync returns, that is until the socket ends or
            // the request is aborted.
            using var session = relay.CreateSession(socket);
            await relay.RunSessionAsync(session, context.RequestAborted);
        });
        await manager.StartAsync();
    }

    /// <summary>
    /// Throwing here is how a connect is made to fail; the exception's message is what the refused
    /// test expects back at the client.
    /// </summary>
    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request) => request.ProviderId == "refused"
        ? throw new InvalidOperationException("venue refused")
        : RelayDispatchTests.RecordingUpstream.Create(upstreamCalls);

    public async Task DisposeAsync() => await manager.DisposeAsync();

    private BrokerRelayLiveBrokerClientFactory Factory() => new(new LiveBrokerRelayConfiguration
    {
        WebSocketUrl = new UriBuilder(manager.Urls.First()) { Scheme = "ws" }.Uri.ToString(),
        RequestTimeoutSeconds = 10
    });

    /// <summary>Connect takes a lease, an order is answered with its fill and the fill's event, and disposing releases the lease and closes the upstream.</summary>
    [Fact]
    public async Task AClientConnectsSubmitsAndDisconnectsThroughTheRelay()
    {
        var client = Factory().Create(new LiveBrokerConnectRequest { ProviderId = "recording", AccountId = 7, IsDemo = true });
        var events = new List<ProtoOAExecutionEvent>();
        // The handler is attached before connecting, so no execution event sent after the fill can
        // be missed.
        client.ExecutionEventReceived += (_, execution) => events.Add(execution);

        await client.ConnectAsync();
        Assert.True(client.IsConnected);
        var fill = await client.PlaceMarketOrderAsync(1, ProtoOATradeSide.Buy, 100);
        Assert.Equal(ProtoOAExecutionType.OrderFilled, fill.ExecutionType);
        // The event arrives separately from the fill's reply, so the test polls instead of
        // checking the count at once.
        await BrokerRelayTests.WaitUntilAsync(() => Task.FromResult(events.Count == 1));

        client.Dispose();
        // Dispose returns before the relay has closed the upstream, so the test waits for
        // "Dispose" to be recorded before comparing the full list.
        await BrokerRelayTests.WaitUntilAsync(() => Task.FromResult(upstreamCalls.Contains("Dispose")));
        Assert.Equal(["ConnectAsync", "PlaceMarketOrderAsync", "Dispose"], upstreamCalls);
    }

    /// <summary>A connect the relay refuses fails the call with the relay's error and leaves the client without a lease.</summary>
    [Fact]
    public async Task ARefusedConnectFailsWithTheRelaysError()
    {
        // ProviderId "refused" selects the throwing branch of Create.
        using var client = Factory().Create(new LiveBrokerConnectRequest { ProviderId = "refused", AccountId = 7 });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync());
        Assert.Contains("venue refused", error.Message);
        Assert.False(client.IsConnected);
    }

    /// <summary>From the API's start, live broker clients are opened by the relay-aware factory.</summary>
    [Fact]
    public async Task TheApiOpensLiveClientsThroughTheRelayAwareFactory()
    {
        await using var api = await ApiHost.StartAsync();
        // Only the registered type is checked; no connection is opened.
        Assert.IsType<RelayAwareLiveBrokerClientFactory>(api.App.Services.GetRequiredService<ILiveBrokerClientFactory>());
    }
}
