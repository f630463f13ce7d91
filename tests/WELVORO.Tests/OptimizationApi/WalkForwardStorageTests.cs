/*
 * Checks how walk-forward results are saved, loaded, recovered and refused on disk. Results and
 * windows are built in memory and saved, then read back through the same serializer. A run saved
 * as still running is marked failed by recovery, and stored files that contradict themselves are
 * refused when loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class WalkForwardStorageTests
{
    /// <summary>
    /// TotalWindows always equals the number of windows passed in.
    /// </summary>
    private static WalkForwardResultResponse Result(string id, string status, params WalkForwardWindow[] windows) => new()
    {
        Id = id,
        Status = status,
        StartedAt = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        TotalWindows = windows.Length,
        Windows = windows.ToList(),
    };

    /// <summary>
    /// Window n runs 15 in-sample days and 5 out-of-sample days, shifted by 20 days per number, so
    /// window 2 starts on 21 January. Each optimized FastPeriod-style parameter "Fast" is stored as
    /// 5.
    /// </summary>
    private static WalkForwardWindow Window(int number, string status, string? validationId = null) => new()
    {
        WindowNumber = number,
        InSampleStart = new DateTime(2024, 1, 1).AddDays(20 * (number - 1)),
        InSampleEnd = new DateTime(2024, 1, 15).AddDays(20 * (number - 1)),
        OutOfSampleStart = new DateTime(2024, 1, 16).AddDays(20 * (number - 1)),
        OutOfSampleEnd = new DateTime(2024, 1, 20).AddDays(20 * (number - 1)),
        Status = status,
        ValidationBacktestId = validationId,
        OptimizedParameters = new() { ["Fast"] = 5 },
    };

    [Fact]
    public async Task TheStartsStorageReadsNothingOnAnEmptyDataFolderAndRecoversAnInterruptedRun()
    {
        await using var api = await ApiHost.StartAsync();
        var storage = api.App.Services.GetRequiredService<WalkForwardResultSerializer>();
        // An id with no folder loads as null.
        Assert.Null(await storage.LoadAsync("wf-missing"));
        // An id with a parent-folder step is refused rather than resolved.
        await Assert.ThrowsAsync<ArgumentException>(() => storage.LoadAsync("../wf-escape"));

        // The completed run holds one completed window with a validation backtest id and one
        // failed window.
        await storage.SaveAsync(Result("wf-done", "Completed", Window(1, "Completed", "candidate-000001"), Window(2, "Failed")));
        await storage.SaveAsync(Result("wf-running", "Running", Window(1, "Completed", "candidate-000001"), Window(2, "Running")));
        // Only the run saved as "Running" is counted as interrupted; the completed run is left
        // alone.
        Assert.Equal(1, storage.RecoverInterruptedJobs());

        var recovered = await storage.LoadAsync("wf-running");
        // Recovery rewrites the interrupted run as failed and gives it a completion time.
        Assert.Equal("Failed", recovered!.Status);
        Assert.NotNull(recovered.CompletedAt);
        var done = await storage.LoadAsync("wf-done");
        Assert.Equal("Completed", done!.Status);
        // The parameter comes back from JSON, not as the int that was saved, so it is turned into
        // text before being converted to a number.
        Assert.Equal(5, Convert.ToInt32(done.Windows[0].OptimizedParameters!["Fast"].ToString()));
    }

    [Fact]
    public async Task StoredResultsThatContradictThemselvesAreRefused()
    {
        // A private temporary folder, so that renaming a job folder cannot touch a shared host's
        // data.
        var folder = Directory.CreateTempSubdirectory("wf-storage-").FullName;
        try
        {
            // Saved results go under the "walkforward" subfolder of this folder, one folder per
            // id.
            var storage = new WalkForwardResultSerializer(folder, Microsoft.Extensions.Logging.Abstractions.NullLogger<WalkForwardResultSerializer>.Instance);
            // Completed with no validated window, windows out of order, and a folder copied under another id.
            await storage.SaveAsync(Result("wf-unproven", "Completed", Window(1, "Failed")));
            await storage.SaveAsync(Result("wf-shuffled", "Failed", Window(2, "Failed"), Window(1, "Failed")));
            await storage.SaveAsync(Result("wf-original", "Failed", Window(1, "Failed")));
            // After the move, the folder name no longer matches the id stored inside it.
            Directory.Move(Path.Combine(folder, "walkforward", "wf-original"), Path.Combine(folder, "walkforward", "wf-copy"));

            // Each of the three contradictions makes the load throw InvalidDataException rather
            // than return the result.
            await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadAsync("wf-unproven"));
            await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadAsync("wf-shuffled"));
            await Assert.ThrowsAsync<InvalidDataException>(() => storage.LoadAsync("wf-copy"));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
