/*
 * Stores a finished run through the API host's services and checks the parameter-sensitivity
 * points and the CSV export read from it. The run is saved with OptimizationResultSerializer
 * before the export service reads it, so the two share the host's data folder. An id with no
 * stored run throws KeyNotFoundException.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class OptimizationExportTests
{
    /// <summary>
    /// A null metric marks a failed candidate. The Mode value holds a '&lt;' so the tests can see
    /// it escaped on output.
    /// </summary>
    private static OptimizationBacktestSummary Candidate(string id, object fast, double? metric) => new()
    {
        BacktestId = id,
        Parameters = new() { ["Fast"] = fast, ["Mode"] = "a<b" },
        Success = metric.HasValue,
        Error = metric.HasValue ? null : "failed",
        TargetMetricValue = metric,
    };

    [Fact]
    public async Task TheStartsExportKnowsNoRunOnAnEmptyDataFolderAndWritesAStoredRunsCandidatesAndSensitivity()
    {
        await using var api = await ApiHost.StartAsync();
        var export = api.App.Services.GetRequiredService<OptimizationExportService>();
        await Assert.ThrowsAsync<KeyNotFoundException>(() => export.ExportToCsvAsync("opt-missing"));

        var job = new OptimizationJob("opt-done", OptimizationResultStoreTests.Request());
        // 10 and 10.0 are one value, 2 sorts before 10, and a failed candidate counts without a metric.
        job.Summaries.AddRange([
            Candidate("c1", 10, 1.5), Candidate("c2", JsonSerializer.Deserialize<JsonElement>("10.0"), 0.5),
            Candidate("c3", 2, null), Candidate("c4", 2.5m, 2.0)]);
        job.Status = OptimizationJobStatus.Completed;
        await api.App.Services.GetRequiredService<OptimizationResultSerializer>().SaveResultsAsync(job.Id, job);

        var points = await export.GetParameterSensitivityAsync("opt-done");
        // Points are sorted by number, so 2 comes before 10. Each point shows candidates over
        // successes: c1 and c2 share Fast 10, and Mode counts all four, of which three succeeded.
        Assert.Equal(["Fast=2 1/0", "Fast=2.5 1/1", "Fast=10 2/2", "Mode=a&lt;b 4/3"],
            points.Select(point => $"{point.ParameterName}={point.Value} {point.CandidateCount}/{point.SuccessfulCount}"));
        // For Fast 10 the average is (1.5 + 0.5) ÷ 2 = 1.0 and the best is 1.5.
        Assert.Equal((1.0, 1.5), (points[2].AverageTargetMetric, points[2].BestTargetMetric));

        var csv = Encoding.UTF8.GetString(await export.ExportToCsvAsync("opt-done")).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("BacktestId,Success,TargetMetric,TotalReturnPct,MaxDrawdownPct,TotalTrades,Fast,Mode", csv[0]);
        // The first data row is c4, the highest metric, with 2.0 written as 2. The row ends with
        // the Fast value 2.5 and the escaped Mode.
        Assert.StartsWith("c4,true,2,", csv[1]);
        Assert.EndsWith(",2.5,a&lt;b", csv[1]);
    }
}
