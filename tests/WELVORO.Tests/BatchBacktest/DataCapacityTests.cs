/*
 * Starts one API and sends five requests to the data capacity and execution capacity routes, then
 * checks each answer by its status code or body text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.BatchBacktest;

public sealed class DataCapacityTests
{
    [Fact]
    public async Task The_data_capacity_routes_answer_from_the_start_and_the_execution_capacity_stops_at_the_batch_optimizer()
    {
        await using var api = await ApiHost.StartAsync();

        // The unknown feed "nowhere" is refused as a bad request before any symbol or resolution
        // is looked at.
        var coverage = await api.Http.GetAsync("/api/v1/data/coverage?feed=nowhere&symbols=AAPL&resolution=1m");
        var repairs = await api.Http.GetAsync("/api/v1/data/repair/status");
        // A JSON null body and malformed JSON get different messages; only the body text is
        // checked, not the status.
        var nullBody = await api.Http.PostAsync("/api/v1/data-capacity/backtests/estimate", new StringContent("null", Encoding.UTF8, "application/json"));
        var badJson = await api.Http.PostAsync("/api/v1/data-capacity/backtests/estimate", new StringContent("{bad", Encoding.UTF8, "application/json"));
        var capacity = await api.Http.GetAsync("/api/v1/execution/capacity");

        Assert.Equal(HttpStatusCode.BadRequest, coverage.StatusCode);
        Assert.Contains("data_coverage_invalid_feed", await coverage.Content.ReadAsStringAsync());
        // The repair status reads LiveTradingService, whose static constructor reads Localization.Messages (LiveTradingService.StaticConstructor.cs:179).
        Assert.Equal(HttpStatusCode.InternalServerError, repairs.StatusCode);
        Assert.Contains("Request body is required.", await nullBody.Content.ReadAsStringAsync());
        Assert.Contains("Invalid request JSON", await badJson.Content.ReadAsStringAsync());
        // ExecutionCapacityService needs BatchOptimizationService, whose constructor reads ProviderCatalog.hk() (BatchOptimizationService.cs:92).
        Assert.Equal(HttpStatusCode.InternalServerError, capacity.StatusCode);
    }
}
