using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.LiveService;

/// <summary>The live trading service as the API's start registers it, over an empty data folder.</summary>
public sealed class LiveSessionTests
{
    [Fact]
    public async Task Sessions_OnAnEmptyDataFolder_NoneListedAndAnUnknownIdIsNull()
    {
        await using var api = await ApiHost.StartAsync();
        var live = api.App.Services.GetRequiredService<LiveTradingService>();

        Assert.Empty(await live.GetSessionsAsync());
        Assert.Null(await live.GetSessionAsync("no-such-session"));
        Assert.False(await live.StopSessionAsync("no-such-session"));
    }

    [Fact]
    public async Task Preflight_AnAlgorithmSessionWithoutAStrategy_IsRefusedAndTheStartToo()
    {
        await using var api = await ApiHost.StartAsync();
        var live = api.App.Services.GetRequiredService<LiveTradingService>();
        var request = new LiveSessionStartRequest { Symbol = "EURUSD", BrokerId = "ctrader", Algorithm = " " };

        var preflight = await live.PreflightSessionAsync(request, preflight: true);

        Assert.Contains(preflight.Errors, error => error.Contains("algorithm", StringComparison.OrdinalIgnoreCase));
        await Assert.ThrowsAsync<InvalidOperationException>(() => live.StartSessionAsync(request, null, default));
        Assert.Empty(await live.GetSessionsAsync());
    }

    [Fact]
    public async Task PreflightRoute_ARequestWithoutAStrategy_AnswersWithTheRefusal()
    {
        await using var api = await ApiHost.StartAsync();

        var response = await api.Http.PostAsJsonAsync("/api/live/preflight", new { symbol = "EURUSD", brokerId = "ctrader" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var errors = body.RootElement.GetProperty("errors").EnumerateArray().Select(error => error.GetString()).ToList();
        Assert.Contains(errors, error => error!.Contains("strategy", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Portfolio_ASessionThatCannotStart_FailsThePortfolioAndLeavesNoSession()
    {
        await using var api = await ApiHost.StartAsync();
        var live = api.App.Services.GetRequiredService<LiveTradingService>();
        var request = new LivePortfolioStartRequest
        {
            Name = "majors",
            Sessions = [new LiveSessionStartRequest { Symbol = "EURUSD", BrokerId = "ctrader" }]
        };

        await Assert.ThrowsAsync<InvalidOperationException>(() => live.StartPortfolioAsync(request, default));

        var portfolio = Assert.Single(await live.GetPortfoliosAsync());
        Assert.Equal("Failed", portfolio.Status);
        Assert.Contains("strategy", portfolio.Error);
        Assert.Empty(await live.GetSessionsAsync());
        Assert.True(await live.RemovePortfolioAsync(portfolio.Id));
        Assert.Null(await live.GetPortfolioStatusAsync(portfolio.Id));
        Assert.False(await live.StopPortfolioAsync(portfolio.Id));
    }
}
