using System.Net;
using System.Net.Http.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ManualForward;

/// <summary>The manual-forward sessions as the API's start serves them.</summary>
public sealed class ManualForwardSessionApiTests
{
    /// <summary>The session routes take ManualForwardTestService, which is built over LiveTradingService, whose type initializer reads the hidden table Localization.Messages.</summary>
    [Fact]
    public async Task TheSessionRoutesStopAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/advice/manual-forward/sessions")).StatusCode);
    }

    /// <summary>A configuration is stored; its list, which reads the sessions too, stops at the same table.</summary>
    [Fact]
    public async Task AConfigurationIsStoredAndItsListStopsAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();
        var window = new ManualForwardSessionStartRequest("s", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), 1, 1, false, 0, [], []);
        var document = new ManualForwardConfigurationDocument("ignored", 0, null, null, null, null, default, default, new ManualForwardWorkspaceConfiguration(window));

        Assert.True((await api.Http.PutAsJsonAsync("/advice/manual-forward/configurations/Daily", document)).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/advice/manual-forward/configurations")).StatusCode);
    }
}
