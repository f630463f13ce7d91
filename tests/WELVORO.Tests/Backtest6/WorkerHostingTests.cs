using Microsoft.AspNetCore.Http;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;
using Hosting = WELVORO.Api.Program;

namespace WELVORO.Tests.Backtest6;

/// <summary>The worker-hosting session handlers over the live service the API's start registers.</summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class WorkerHostingTests
{
    private static int? Status(IResult result) => (result as IStatusCodeHttpResult)?.StatusCode;

    [Fact]
    public async Task Session_handlers_answer_not_found_for_an_unknown_session_through_the_start()
    {
        await using var host = await ApiHost.StartAsync();

        Assert.Equal(404, Status(await Hosting.StopLiveSessionAsync("missing")));
        Assert.Equal(404, Status(await Hosting.RestartLiveSessionAsync("missing", null)));
        Assert.Equal(404, Status(await Hosting.RemoveObservedChartAsync("missing", "2026-01-05T10:00:00+02:00")));
        Assert.Equal(404, Status(await Hosting.TriggerLiveSessionActionAsync("missing", new LiveSessionActionRequest { ActionId = "flatten" })));
    }

    [Fact]
    public async Task Bad_observed_time_and_missing_action_id_answer_400()
    {
        await using var host = await ApiHost.StartAsync();

        Assert.Equal(400, Status(await Hosting.RemoveObservedChartAsync("any", "05/01/2026")));
        Assert.Equal(400, Status(await Hosting.RemoveObservedChartAsync("any", null)));
        Assert.Equal(400, Status(await Hosting.TriggerLiveSessionActionAsync("any", new LiveSessionActionRequest { ActionId = " " })));
    }
}
