/*
 * Exercises the cTrader portfolio optimization service, its result serializer and its status route
 * against a started API host, along with the candidate CSV builder that Program holds as a private
 * static method. The result tests write a result through the serializer and read it back through
 * the service and over HTTP, so all three must agree on the job folder under the host's data
 * folder. The start test only proves that a start throws before any folder is made.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Mcp;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.PortfolioCTrader;

public class PortfolioCTraderOptimizationTests
{
    /// <summary>
    /// Builds the recorded request that SaveAsync stores beside a result; only the source
    /// optimization id varies, and it comes back as the status's SourcePortfolioOptimizationId.
    /// </summary>
    private static PortfolioCTraderOptimizationRecordedRequest Recorded(string source) => new()
    {
        Request = new PortfolioCTraderOptimizationRequest { SourcePortfolioOptimizationId = source, SourceCandidateId = "candidate-1" }
    };

    [Fact]
    public async Task AStartStopsAtTheHiddenProviderCatalogBeforeAnyJobIsRecorded()
    {
        await using var api = await ApiHost.StartAsync();
        var service = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationService>();
        var request = new PortfolioCTraderOptimizationRequest { SourcePortfolioOptimizationId = "run-1", SourceCandidateId = "candidate-1", DataMode = "Native" };

        // The start is expected to throw NullReferenceException; the folder check after it shows
        // that the throw comes before any job folder is written under the data folder.
        await Assert.ThrowsAsync<NullReferenceException>(() => service.StartOptimizationAsync(request));
        Assert.False(Directory.Exists(Path.Combine(api.DataFolder, "portfolio-ctrader-optimization")));
    }

    [Fact]
    public async Task ASavedResultIsReadBackWithItsSleevesAndItsStatusAnswersWithTheFigures()
    {
        await using var api = await ApiHost.StartAsync();
        var serializer = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationResultSerializer>();
        var service = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationService>();
        // The portfolio and strategy figures differ on purpose (return 12 against 10, and 15
        // against 11 for s1), so each assertion shows which side a value was read from.
        var result = new PortfolioCTraderOptimizationResult
        {
            JobId = "job-1",
            Status = PortfolioJobStatus.Completed,
            WelvoroMetrics = new PortfolioMetricsSummary { TotalReturnPct = 12m, MaxDrawdownPct = 3m },
            CTraderMetrics = new PortfolioMetricsSummary { TotalReturnPct = 10m, MaxDrawdownPct = 4m },
            StrategyResults =
            [
                new PortfolioCTraderStrategyResult
                {
                    StrategyId = "s1", Weight = 0.6, Reused = true,
                    WelvoroMetrics = new StrategyMetricsSummary { StrategyId = "s1", TotalReturnPct = 15m },
                    CTraderMetrics = new StrategyMetricsSummary { StrategyId = "s1", TotalReturnPct = 11m, MaxDrawdownPct = 5m }
                }
            ]
        };
        // The two counts, 1 and 1, are what the status later reports as a ProgressPercent of 100,
        // and the null is the error text.
        await serializer.SaveAsync("job-1", Recorded("run-1"), result, PortfolioJobStatus.Completed, DateTime.UtcNow, DateTime.UtcNow, 1, 1, null, CancellationToken.None);

        var stored = await service.GetResultAsync("job-1");
        Assert.Equal((10m, "s1"), (stored!.CTraderMetrics.TotalReturnPct, stored.StrategyResults[0].StrategyId));
        // The sleeve is built from the strategy result: 15 comes from its Welvoro metrics, 11 and
        // 5 come from its cTrader metrics, and its status follows the job's Completed.
        var sleeve = Assert.Single((await service.LoadSleevesAsync("job-1", CancellationToken.None))!);
        Assert.Equal((PortfolioJobStatus.Completed, true, 15m, 11m, 5m), (sleeve.Status, sleeve.Reused, sleeve.WelvoroReturnPct, sleeve.CTraderReturnPct, sleeve.CTraderDrawdownPct));
        Assert.Equal("job-1", Assert.Single(serializer.GetSavedOptimizations()).Id);

        // The route reads the same saved folder, so a job that never ran in this host still
        // answers with the saved figures; an unknown id answers 404.
        var status = await api.Http.GetFromJsonAsync<PortfolioCTraderOptimizationStatusResponse>("/api/portfolio-ctrader-optimization/job-1");
        Assert.Equal(("run-1", 12m, 10m, 100d), (status!.SourcePortfolioOptimizationId, status.WelvoroReturnPct, status.CTraderReturnPct, status.ProgressPercent));
        Assert.Equal(11m, Assert.Single(status.Sleeves!).CTraderReturnPct);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Http.GetAsync("/api/portfolio-ctrader-optimization/no-such-job")).StatusCode);
    }

    [Fact]
    public async Task AFailedJobsStatusHasNoFiguresAndUnreadableOrUnknownResultsGiveNoSleeves()
    {
        await using var api = await ApiHost.StartAsync();
        var serializer = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationResultSerializer>();
        var service = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationService>();
        var failed = new PortfolioCTraderOptimizationResult { JobId = "job-2", Status = PortfolioJobStatus.Failed, CTraderMetrics = new PortfolioMetricsSummary { TotalReturnPct = 7m } };
        // Saved as Failed with counts 0 and 2 and the error text "stopped".
        await serializer.SaveAsync("job-2", Recorded("run-1"), failed, PortfolioJobStatus.Failed, DateTime.UtcNow, DateTime.UtcNow, 0, 2, "stopped", CancellationToken.None);

        var status = await serializer.LoadStatusAsync("job-2");
        // The result carries a cTrader return of 7, yet a failed job's status reports none.
        Assert.Equal((PortfolioJobStatus.Failed, (decimal?)null, "stopped"), (status!.Status, status.CTraderReturnPct, status.Error));
        // Overwriting result.json with broken JSON makes the sleeve read fail, and the service
        // answers that with null instead of throwing.
        File.WriteAllText(Path.Combine(serializer.GetJobFolder("job-2"), "result.json"), "{ not json");
        Assert.Null(await service.LoadSleevesAsync("job-2", CancellationToken.None));
        Assert.Null(await service.LoadSleevesAsync("no-such-job", CancellationToken.None));
        // An id with path segments gets null; GetJob also answers null for job-2, which exists
        // only as saved files.
        Assert.Null(await service.GetResultAsync("../outside"));
        Assert.Null(service.GetJob("job-2"));
    }

    /// <summary>
    /// Builds a candidate where only the weights and parameters vary; every other required member
    /// is empty, so the CSV rows depend on those two alone.
    /// </summary>
    private static PortfolioCandidateResult Candidate(Dictionary<string, double> weights, Dictionary<string, Dictionary<string, object>> parameters) => new()
    {
        CandidateId = "c", CandidateHash = "h", ObjectiveComponents = [], PenaltyComponents = [], StrategyWeights = weights,
        StrategyParameters = parameters, Metrics = new PortfolioMetricsSummary(), ConstraintViolations = [], Robustness = new RobustnessSummary(),
        PortfolioEquity = new PortfolioEquitySeries { SamplingContract = PortfolioEquitySeries.ClosedBarMarkOnTimestampUnion, Points = [] }, PerStrategyMetrics = []
    };

    [Fact]
    public void TheCandidateCsvGivesEachStrategysAverageWeightAndItsAllocationSlopeFromItsAllocationParameter()
    {
        // BuildCsvRows is a private static method on the API assembly's Program class, so it is
        // reached through reflection; renaming it or changing its parameters breaks this lookup at
        // run time, not at compile time.
        var buildCsvRows = typeof(McpServerControlService).Assembly.GetType("Program")!.GetMethod("BuildCsvRows", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Strategy a appears in both candidates with weights 0.2 and 0.4, while strategy b appears
        // only in the second, with 0.6 and no Allocation parameter.
        var candidates = new List<PortfolioCandidateResult>
        {
            Candidate(new() { ["a"] = 0.2 }, new() { ["a"] = new() { ["Allocation"] = JsonDocument.Parse("0.5").RootElement } }),
            Candidate(new() { ["a"] = 0.4, ["b"] = 0.6 }, new() { ["a"] = new() { ["Allocation"] = JsonDocument.Parse("0.5").RootElement }, ["b"] = [] })
        };

        var rows = (List<string>)buildCsvRows.Invoke(null, [candidates])!;

        Assert.Equal("Strategy,Average Weight,Capital Allocation Slope", rows[0]);
        // Rows after the header are split on commas and parsed with the invariant culture, so each
        // row is strategy, weight, slope.
        var figures = rows.Skip(1).Select(row => row.Split(',')).ToDictionary(cells => cells[0], cells => (Weight: double.Parse(cells[1], CultureInfo.InvariantCulture), Slope: double.Parse(cells[2], CultureInfo.InvariantCulture)));
        Assert.Equal(["a", "b"], figures.Keys);
        // The weight for a averages (0.2 + 0.4) / 2 = 0.3, and its Allocation of 0.5 comes out as
        // a slope of 50.
        Assert.Equal(0.3, figures["a"].Weight, 9);
        Assert.Equal(50d, figures["a"].Slope, 9);
        // The weight for b is also 0.3, that is 0.6 / 2 over both candidates; with no Allocation
        // parameter its slope is 0.
        Assert.Equal((0.3, 0d), (Math.Round(figures["b"].Weight, 9), figures["b"].Slope));
    }
}
