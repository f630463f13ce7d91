/*
 * Tests the API side of the broker relay against an in-process manager: the settings store, the
 * REST monitor snapshot service and the local relay host. The manager maps the relay socket at /ws
 * and the monitor socket at /ws/monitor. The monitor session is fed from the relay's metrics and
 * clients snapshots, so a client connected through /ws shows up in monitor reports. Configuration
 * points a WelvoroConfiguration at this manager, or at a given URL, with the monitor path set to
 * the mapped one.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.BrokerManager.Services;
using WELVORO.Core.Configuration;
using WELVORO.Core.LiveBroker;
using WELVORO.Tests.Api;
using WELVORO.Tests.Manager;
using Xunit;

namespace WELVORO.Tests.RelayHost;

/// <summary>The relay monitor and the local relay host, over the broker manager's relay and monitor sockets (part 018).</summary>
public sealed class RelayHostTests : IAsyncLifetime, IRelayUpstreamClientFactory
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test on a fresh instance.
    /// </summary>
    private WebApplication manager = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IRelayUpstreamClientFactory>(this);
        builder.Services.AddSingleton<BrokerRelayService>();
        builder.Services.AddSingleton<RelayMonitorService>();
        manager = builder.Build();
        manager.UseWebSockets();
        manager.Map("/ws", async (HttpContext context, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = relay.CreateSession(socket);
            await relay.RunSessionAsync(session, context.RequestAborted);
        });
        manager.Map("/ws/monitor", async (HttpContext context, RelayMonitorService monitor, BrokerRelayService relay) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var session = monitor.CreateSession(socket);
            // Method groups are passed rather than values, so each monitor report reads the
            // relay's state at that moment.
            await monitor.RunSessionAsync(session, relay.GetMonitorMetricsSnapshot, relay.GetMonitorClientsSnapshot, context.RequestAborted);
        });
        await manager.StartAsync();
    }

    /// <summary>
    /// Each connect gets its own empty call list; no test here inspects it.
    /// </summary>
    public IRelayUpstreamClient Create(LiveBrokerConnectRequest request) => RelayDispatchTests.RecordingUpstream.Create([]);

    public async Task DisposeAsync() => await manager.DisposeAsync();

    /// <summary>
    /// With no url, this is the running manager's address with a ws scheme; the unreachable-relay
    /// test passes its own.
    /// </summary>
    private WelvoroConfiguration Configuration(string? url = null) => new()
    {
        LiveBrokerRelay = new LiveBrokerRelayConfiguration { WebSocketUrl = url ?? new UriBuilder(manager.Urls.First()) { Scheme = "ws" }.Uri.ToString() },
        BrokerManager = new BrokerManagerConfiguration { MonitorWebSocketPath = "/ws/monitor" },
    };

    /// <summary>A save that names no token path keeps the configured one, as a blank URL keeps the configured URL.</summary>
    [Fact]
    public void Settings_saved_without_a_token_path_keep_the_configured_one()
    {
        // The store works in a throwaway folder; it is deleted before the assertion, so a failed
        // check still removes it.
        var folder = Directory.CreateTempSubdirectory("relay-settings-").FullName;
        var configuration = Configuration();
        configuration.LiveBrokerRelay!.AccessTokenFilePath = "relay.token";

        // The request sets only Enabled, leaving the token path unset; the configured
        // "relay.token" must survive the save.
        var saved = new RelaySettingsStore(configuration, NullLogger<RelaySettingsStore>.Instance, folder).Save(new UpdateRelaySettingsRequest { Enabled = false });

        Directory.Delete(folder, recursive: true);
        Assert.Equal("relay.token", saved.AccessTokenFilePath);
    }

    /// <summary>With licensing on, the gate's licence status stops at StringTable.Text185; off, it refuses the plan.</summary>
    [Fact]
    public async Task Start_AnswersTheHostStatusAndStop_AndGatesTheMonitor()
    {
        await using var api = await ApiHost.StartAsync("--Licensing:Enabled=false");

        var status = await api.Http.GetFromJsonAsync<LocalBrokerRelayStatusResponse>("/api/relay/local-host");
        var stopped = await (await api.Http.PostAsync("/api/relay/local-host/stop", null)).Content.ReadFromJsonAsync<LocalBrokerRelayStatusResponse>();

        // With the plan refused, the status read still succeeds and reports no monitor connection.
        Assert.False(status!.IsMonitorConnected);
        // Stop answers with a status whose title carries the refusal rather than with an error
        // code, while the monitor and start routes below answer 403.
        Assert.Equal("Broker Relay requires the Professional plan.", stopped!.ActivityTitle);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Http.GetAsync("/api/relay/monitor")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Http.PostAsJsonAsync("/api/relay/local-host/start", new { })).StatusCode);
    }

    [Fact]
    public async Task Snapshot_CountsTheRelaysClientsAndLeases()
    {
        var configuration = Configuration();
        // Connecting through the relay leaves the manager holding one client with one lease, which
        // the snapshot must count.
        using var client = new BrokerRelayLiveBrokerClientFactory(configuration.LiveBrokerRelay).Create(new LiveBrokerConnectRequest { ProviderId = "recording", AccountId = 7, IsDemo = true });
        await client.ConnectAsync();

        var snapshot = await new RelayMonitorRestService(configuration).GetSnapshotAsync(default);

        Assert.Equal(1, snapshot.RestMetrics.ActiveClientCount);
        Assert.Equal(1, snapshot.RestMetrics.ConcurrencyInUse);
        // The nested Single calls prove exactly one client holding exactly one lease, and that the
        // lease has an id.
        Assert.NotEmpty(Assert.Single(Assert.Single(snapshot.RestClients).Leases).LeaseId);
    }

    [Fact]
    public async Task Snapshot_OfAnUnreachableOrUnsetRelay_IsUnavailable()
    {
        // A port with nothing listening and a configuration with no relay URL both surface as
        // RelayMonitorUnavailableException.
        await Assert.ThrowsAsync<RelayMonitorUnavailableException>(() => new RelayMonitorRestService(Configuration("ws://127.0.0.1:1/ws")).GetSnapshotAsync(default));
        await Assert.ThrowsAsync<RelayMonitorUnavailableException>(() => new RelayMonitorRestService(new WelvoroConfiguration()).GetSnapshotAsync(default));
    }

    [Fact]
    public async Task Host_HoldsTheMonitorConnectionUntilStopped()
    {
        // await using disposes the host, and with it the monitor connection, even when an
        // assertion fails.
        await using var host = new LocalBrokerRelayHostService(new RelayMonitorRestService(Configuration()));

        var started = await host.StartRelayAsync(new StartLocalBrokerRelayRequest(), default);
        // GlobalInfo fills only once a monitor report arrives, so the test waits for it before
        // stopping.
        await BrokerRelayTests.WaitUntilAsync(() => Task.FromResult(host.GetStatus(true).GlobalInfo.Length > 0));
        var stopped = await host.StopRelayAsync(true, default);

        Assert.Equal((true, "Running"), (started.IsMonitorConnected, started.ActivityTitle));
        // Stopping clears GlobalInfo to an empty string as well as dropping the connection.
        Assert.Equal((false, "Stopped", ""), (stopped.IsMonitorConnected, stopped.ActivityTitle, stopped.GlobalInfo));
    }
}
