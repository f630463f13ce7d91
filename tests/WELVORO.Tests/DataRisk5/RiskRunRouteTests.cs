using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.DataRisk5;

/// <summary>
/// The risk-run and liquidity-risk routes from the API's start, over a fresh data folder: the run
/// list, a run that is not there, a request the executor refuses, and a run worked to its end.
/// </summary>
public sealed class RiskRunRouteTests
{
    [Fact]
    public async Task An_empty_data_folder_lists_no_runs_and_a_missing_or_malformed_id_is_refused()
    {
        await using var api = await ApiHost.StartAsync();
        var list = await api.Http.GetAsync("/risk-runs");
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        Assert.Equal("[]", await list.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/risk-runs/" + new string('a', 32))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/risk-runs/..%2Fsecret")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Http.GetAsync("/risk-runs?limit=0")).StatusCode);
    }

    [Fact]
    public async Task A_run_whose_source_kind_names_another_payload_is_refused_and_a_stored_run_is_listed()
    {
        await using var api = await ApiHost.StartAsync();
        var mismatch = await api.Http.PostAsJsonAsync("/risk-runs", new { SourceKind = "FactorHoldings", LiquidityHoldings = new { AsOfDate = "2024-01-02T00:00:00Z", LookbackDays = 20, Assets = new[] { "acct" } } });
        Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);

        var holdings = new { AsOfDate = "2024-01-02T00:00:00Z", LookbackDays = 20, Assets = new[] { "acct" } };
        var started = await api.Http.PostAsJsonAsync("/risk-runs", new { SourceKind = "LiquidityHoldings", Name = "desk", LiquidityHoldings = holdings });
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var id = JsonDocument.Parse(await started.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString()!;
        Assert.True(File.Exists(Path.Combine(api.DataFolder, "risk-runs", id + ".risk-run.json")));

        // The holdings stop at a hidden string table (FactorRiskHoldingsDataResult's defaults), so
        // the run ends failed, and the failure is stored with the run.
        JsonElement run;
        var polls = 0;
        do
        {
            await Task.Delay(50);
            run = JsonDocument.Parse(await api.Http.GetStringAsync("/risk-runs/" + id)).RootElement;
        }
        while (run.GetProperty("status").GetString() is "queued" or "running" && ++polls < 200);
        Assert.Equal("failed", run.GetProperty("status").GetString());
        Assert.Equal(500, run.GetProperty("errorStatusCode").GetInt32());

        var listed = JsonDocument.Parse(await api.Http.GetStringAsync("/risk-runs")).RootElement;
        Assert.Equal(id, Assert.Single(listed.EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task The_liquidity_catalog_offers_a_research_request_that_the_analysis_checks()
    {
        await using var api = await ApiHost.StartAsync();
        var catalog = await api.Http.GetAsync("/api/liquidity-risk/catalog");
        Assert.Equal(HttpStatusCode.OK, catalog.StatusCode);
        var research = JsonDocument.Parse(await catalog.Content.ReadAsStringAsync()).RootElement.GetProperty("researchRequest");
        Assert.Equal(20, research.GetProperty("historicalBarCount").GetInt32());

        // A run with both a research and a holdings payload is refused before it is queued.
        var both = await api.Http.PostAsJsonAsync("/risk-runs", new
        {
            SourceKind = "LiquidityResearch",
            LiquidityResearch = research,
            LiquidityHoldings = new { AsOfDate = "2024-01-02T00:00:00Z", LookbackDays = 20, Assets = Array.Empty<string>() },
        });
        Assert.Equal(HttpStatusCode.BadRequest, both.StatusCode);
        Assert.Equal("[]", await api.Http.GetStringAsync("/risk-runs"));
    }
}
