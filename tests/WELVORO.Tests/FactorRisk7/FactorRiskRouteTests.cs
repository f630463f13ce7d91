using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.FactorRisk7;

/// <summary>
/// The factor-risk groups through the API's start, on an empty data folder: saved runs are listed
/// (none yet) and a missing one is 404; a stored run that is not there is 404 to the covariance view,
/// to the run analysis and to the benchmark comparison, whose custom holdings are checked before any run is read.
/// </summary>
public sealed class FactorRiskRouteTests
{
    private static async Task<string?> ErrorCode(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString();

    [Fact]
    public async Task Saved_runs_are_listed_and_a_missing_run_or_bad_limit_is_refused()
    {
        await using var api = await ApiHost.StartAsync();

        var list = await api.Http.GetFromJsonAsync<JsonElement>("/factor-risk-runs");
        Assert.Equal(0, list.GetProperty("runs").GetArrayLength());

        var missing = await api.Http.GetAsync("/factor-risk-runs/nope");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("factor_risk_run_not_found", await ErrorCode(missing));

        var badLimit = await api.Http.GetAsync("/factor-risk-runs?limit=0");
        Assert.Equal(HttpStatusCode.BadRequest, badLimit.StatusCode);
        Assert.Equal("factor_risk_run_invalid_request", await ErrorCode(badLimit));

        var unsavable = await api.Http.PostAsJsonAsync("/factor-risk-runs", new { factorSetId = "nope" });
        Assert.Equal(HttpStatusCode.NotFound, unsavable.StatusCode);
        Assert.Equal("factor_set_not_found", await ErrorCode(unsavable));
    }

    [Fact]
    public async Task Risk_group_answers_a_missing_run_and_checks_custom_benchmarks()
    {
        await using var api = await ApiHost.StartAsync();

        var covariance = await api.Http.GetAsync("/risk/nope/factor-covariance");
        Assert.Equal(HttpStatusCode.NotFound, covariance.StatusCode);
        Assert.Equal("factor_data_not_found", await ErrorCode(covariance));
        var analyzed = await api.Http.GetAsync("/risk/analyze-run?runDirectory=nope");
        Assert.Equal(HttpStatusCode.NotFound, analyzed.StatusCode);
        Assert.Equal("factor_data_not_found", await ErrorCode(analyzed));

        object Benchmark(string? identifier) => new
        {
            snapshotId = "nope",
            customCurrency = "USD",
            customAsOf = "2024-01-31",
            customHoldings = new[] { new { symbol = "aapl", identifier, weight = 0.6 }, new { symbol = "MSFT", identifier = (string?)null, weight = 0.4 } }
        };
        // 037833100 is a valid CUSIP; 037833101 fails its check digit.
        var badCusip = await api.Http.PostAsJsonAsync("/risk/benchmark-analysis", Benchmark("037833101"));
        Assert.Equal(HttpStatusCode.BadRequest, badCusip.StatusCode);
        Assert.Equal("bad_request", await ErrorCode(badCusip));

        var noRun = await api.Http.PostAsJsonAsync("/risk/benchmark-analysis", Benchmark("037833100"));
        Assert.Equal(HttpStatusCode.NotFound, noRun.StatusCode);
        Assert.Equal("factor_data_not_found", await ErrorCode(noRun));
    }
}
