using System.Net;
using System.Net.Http.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveService;

/// <summary>The live session routes as the API's start maps them, over an empty data folder.</summary>
public sealed class LiveSessionTests
{
    /// <summary>The route takes LiveTradingService, whose type initializer reads the hidden table Localization.Messages.</summary>
    [Fact]
    public async Task PreflightRoute_StopsAtTheLiveServicesTable()
    {
        await using var api = await ApiHost.StartAsync();

        var response = await api.Http.PostAsJsonAsync("/api/live/preflight", new { symbol = "EURUSD", brokerId = "ctrader" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }
}
