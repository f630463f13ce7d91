/*
 * Drives the portfolio optimization routes of a fresh in-process API host over HTTP. Most tests
 * first store job-1 through PortfolioJobSeed, using the serializer resolved from that same host's
 * services. Each test starts and disposes its own host, so nothing carries over between tests. The
 * assertions read bodies as JsonElement, so they depend on the camelCase property names the API
 * writes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.PortfolioHandlers;

public class PortfolioV2RouteTests
{
    /// <summary>
    /// Candidate c1 of job-1; the tests append a suffix to reach its decomposition and live-routes
    /// endpoints.
    /// </summary>
    private const string Candidate = "/api/portfolio/optimizations/job-1/candidates/c1";

    [Fact]
    public async Task ACandidatesScoreIsTakenApartAndAMissingCandidateAnswersNotFound()
    {
        await using var host = await ApiHost.StartAsync();
        // The seed goes through the serializer instance the running host resolved, so the routes
        // below can find job-1 and its candidate c1.
        await PortfolioJobSeed.StoreAsync(host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>());

        var body = await host.Http.GetFromJsonAsync<JsonElement>(Candidate + "/decomposition");
        // Both 0.5 values come from the seeded candidate: penalties and strategy weights are each
        // keyed by name.
        Assert.Equal(0.5, body.GetProperty("penaltyComponents").GetProperty("drawdown").GetDouble());
        Assert.Equal(0.5, body.GetProperty("strategyWeights").GetProperty("trend").GetDouble());

        // An unknown candidate id answers 404 with a NOT_FOUND code in the body, not an empty
        // response.
        var missing = await host.Http.GetAsync("/api/portfolio/optimizations/job-1/candidates/none/decomposition");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("NOT_FOUND", await missing.Content.ReadAsStringAsync());
    }

    // The routes are listed by the symbol resolved for each instrument's data feed; the resolver
    // reads the hidden table WELVORO.Core.Resources.StringTable for every known feed (TradingVenueSymbolResolver.cs:33).
    [Fact]
    public async Task ACandidatesLiveRoutesStopAtTheResolversHiddenTable()
    {
        await using var host = await ApiHost.StartAsync();
        await PortfolioJobSeed.StoreAsync(host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>());

        var response = await host.Http.GetAsync(Candidate + "/live-routes");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public async Task TheBestCandidateIsExportedAsALivePortfolioOnTheRequestedAccount()
    {
        await using var host = await ApiHost.StartAsync();
        await PortfolioJobSeed.StoreAsync(host.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>());

        // The candidateId query picks c1 explicitly, and the body names the portfolio and the
        // account the sessions are placed on.
        var response = await host.Http.PostAsJsonAsync("/api/portfolio/optimizations/job-1/export-live?candidateId=c1", new { name = "Live", accountCode = "777" });
        // Assert.Single checks that the export produced exactly one session and returns that
        // session for the field checks.
        var session = Assert.Single((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("portfolio").GetProperty("sessions").EnumerateArray());
        Assert.Equal("SmaCross", session.GetProperty("algorithm").GetString());
        Assert.Equal("EURUSD", session.GetProperty("symbol").GetString());
        Assert.Equal("777", session.GetProperty("accountCode").GetString());
        Assert.Equal(5_000m, session.GetProperty("startingCash").GetDecimal());

        // Without a candidate id the job's best is exported; this job stored no result summary.
        var noBest = await host.Http.PostAsync("/api/portfolio/optimizations/job-1/export-live", null);
        Assert.Equal(HttpStatusCode.NotFound, noBest.StatusCode);
    }

    // DeleteJob checks the id's name against the hidden table Resources.ProviderCatalog first
    // (PortfolioOptimizationService.cs:70), so the route stops there.
    [Fact]
    public async Task RemovingAJobStopsAtTheHiddenProviderCatalog()
    {
        await using var host = await ApiHost.StartAsync();

        // No job is seeded here, since the request stops before any lookup of job-1.
        var response = await host.Http.DeleteAsync("/api/portfolio/optimizations/job-1");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }
}
