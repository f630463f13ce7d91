/*
 * Starts the API and writes result files straight into the portfolio-ctrader-optimization folder
 * under its data folder. It then checks that the serializer's listing reads each subfolder's
 * siic_optimization_result.json and skips a folder whose file does not parse and one with no file.
 * Two folders holding the same run leave a single entry.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.ApiOpt;

public class PortfolioCTraderHistoryTests
{
    [Fact]
    public async Task SavedRunsAreListedFromTheirFoldersAndUnreadableOnesAreSkipped()
    {
        await using var api = await ApiHost.StartAsync();
        var serializer = api.App.Services.GetRequiredService<PortfolioCTraderOptimizationResultSerializer>();
        // A fresh data folder holds no saved runs.
        Assert.Empty(serializer.GetSavedOptimizations());

        var root = Path.Combine(api.DataFolder, "portfolio-ctrader-optimization");
        void Save(string folder, string json)
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllText(Path.Combine(root, folder, "siic_optimization_result.json"), json);
        }

        var saved = new PortfolioCTraderOptimizationStatusResponse
        {
            Id = "run-1", Status = PortfolioJobStatus.Completed, StartedAtUtc = DateTime.UtcNow,
            CompletedStrategies = 2, TotalStrategies = 2, SourceCandidateId = "c1", CTraderReturnPct = 4.5m
        };
        Save("run-1", WelvoroJsonSerializer.Serialize(saved, WelvoroJsonSerializer.Options));
        Save("broken", "{ not json");
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        // The copy folder stores the same payload with id run-1, so two folders with one stored id
        // still give one entry.
        Save("copy", WelvoroJsonSerializer.Serialize(saved, WelvoroJsonSerializer.Options));

        var entry = Assert.Single(serializer.GetSavedOptimizations());
        Assert.Equal(("run-1", PortfolioJobStatus.Completed, 2, 4.5m), (entry.Id, entry.Status, entry.CompletedStrategies, entry.CTraderReturnPct));
    }
}
