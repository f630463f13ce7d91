using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.DataRisk5;

/// <summary>The risk-run and liquidity-risk routes from the API's start, over a fresh data folder.</summary>
public sealed class RiskRunRouteTests
{
    /// <summary>The run service is built over the factor-risk holdings, which take LiveTradingService, whose type initializer reads the hidden table Localization.Messages.</summary>
    [Fact]
    public async Task The_run_routes_stop_at_the_live_services_table()
    {
        await using var api = await ApiHost.StartAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await api.Http.GetAsync("/risk-runs")).StatusCode);
    }

    [Fact]
    public async Task The_liquidity_catalog_offers_a_research_request()
    {
        await using var api = await ApiHost.StartAsync();
        var catalog = await api.Http.GetAsync("/api/liquidity-risk/catalog");
        Assert.Equal(HttpStatusCode.OK, catalog.StatusCode);
        var research = JsonDocument.Parse(await catalog.Content.ReadAsStringAsync()).RootElement.GetProperty("researchRequest");
        Assert.Equal(20, research.GetProperty("historicalBarCount").GetInt32());
    }
}
