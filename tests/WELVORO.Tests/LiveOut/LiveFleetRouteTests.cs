using System.Net;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveOut;

/// <summary>
/// The live fleet's routes from the API's start: each takes LiveTradingService, whose type
/// initializer reads the hidden table Localization.Messages (LiveTradingService.StaticConstructor.cs), so each
/// stops there and answers 500.
/// </summary>
public sealed class LiveFleetRouteTests
{
    [Fact]
    public async Task Fleet_StopsAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/api/live/sessions/missing")).StatusCode);
    }

    [Fact]
    public async Task MonitoredAccounts_StopAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/api/live/monitored-broker-accounts")).StatusCode);
    }

    [Fact]
    public async Task Release_StopsAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.PostAsync("/api/live/release/prepare", null)).StatusCode);
    }

    [Fact]
    public async Task AuditReport_StopsAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/strategies/reports/audit/no-such-run?eventLimit=0")).StatusCode);
    }
}
