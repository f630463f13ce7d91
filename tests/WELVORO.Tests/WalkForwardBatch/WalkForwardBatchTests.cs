using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.WalkForwardBatch;

public sealed class WalkForwardBatchTests
{
    private static WalkForwardBatchRequest OneItem(bool distributeAcrossWorkers = false) => new()
    {
        Items = [new() { Request = new() { Algorithm = "SmaCrossover" }, DistributeAcrossWorkers = distributeAcrossWorkers }],
    };

    /// <summary>A batch start stops at the item states, which stand in Resources.ProviderCatalog; a missing batch is not found.</summary>
    [Fact]
    public async Task TheBatchStartStopsAtTheHiddenStatusTableAndAMissingBatchIsNotFound()
    {
        await using var host = await ApiHost.StartAsync();

        var start = await host.Http.PostAsJsonAsync("/api/wfo/batch", OneItem());
        Assert.Equal(HttpStatusCode.InternalServerError, start.StatusCode);
        Assert.Contains("Failed to start batch", await start.Content.ReadAsStringAsync());
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(host.DataFolder, "results", "walk-forward-batches")));

        var missing = await host.Http.GetAsync("/api/wfo/batch/wfb-missing");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    /// <summary>The registered service lists no batch on an empty data folder and has nothing to update or summarize.</summary>
    [Fact]
    public async Task TheRegisteredServiceHasNoBatchOnAnEmptyDataFolder()
    {
        await using var host = await ApiHost.StartAsync();
        var batches = host.App.Services.GetRequiredService<WalkForwardBatchService>();

        var page = batches.GetCatalogPage();
        Assert.Equal(0, page.TotalBatches);
        Assert.Null(page.NextCursor);
        Assert.Null(batches.UpdateRuntime("wfb-missing", new() { MaxActiveParentJobs = 2 }));
        Assert.Null(batches.GenerateSummary("wfb-missing"));
    }

    /// <summary>A batch from optimizations refuses a source named twice, then stops at the validation's names in Resources.ProviderCatalog.</summary>
    [Fact]
    public async Task ABatchFromOptimizationsRefusesADuplicateSourceThenStopsAtTheHiddenTable()
    {
        await using var host = await ApiHost.StartAsync();
        var batches = host.App.Services.GetRequiredService<WalkForwardBatchService>();
        WalkForwardBatchSource source = new() { Platform = "dukascopy", Symbol = "EURUSD" };

        var duplicate = await Assert.ThrowsAsync<ArgumentException>(() =>
            batches.StartFromOptimizationAsync(new() { Sources = [source, source with { }] }, CancellationToken.None));
        Assert.StartsWith("walk_forward_batch_conflicting_duplicate_source", duplicate.Message);

        var stop = await Assert.ThrowsAnyAsync<Exception>(() =>
            batches.StartFromOptimizationAsync(new() { Sources = [source] }, CancellationToken.None));
        Assert.Contains("ProviderCatalog", stop.StackTrace);
    }

    /// <summary>An item that asks for remote workers needs the Professional tier, which no licence holds here.</summary>
    [Fact]
    public async Task ARemoteItemIsRefusedWithoutTheProfessionalTier()
    {
        await using var host = await ApiHost.StartAsync("--Licensing:Enabled=false");

        var start = await host.Http.PostAsJsonAsync("/api/wfo/batch", OneItem(distributeAcrossWorkers: true));
        Assert.Equal(HttpStatusCode.Forbidden, start.StatusCode);
    }
}
