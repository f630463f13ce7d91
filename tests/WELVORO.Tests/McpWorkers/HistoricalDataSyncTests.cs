using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.McpWorkers;

public sealed class HistoricalDataSyncTests
{
    /// <summary>
    /// The start's sync service lists the local files of a symbol, blocks on a symbol with no data,
    /// and reports a worker that does not answer as a failed apply.
    /// </summary>
    [Fact]
    public async Task SyncManifestAndApplyToAnUnansweringWorker()
    {
        await using var host = await ApiHost.StartAsync("--RemoteWorkers:0:Name=w1", "--RemoteWorkers:0:Url=http://127.0.0.1:9", "--RemoteWorkers:0:Enabled=true");
        Directory.CreateDirectory(Path.Combine(host.DataFolder, "bars", "EURUSD"));
        await File.WriteAllTextAsync(Path.Combine(host.DataFolder, "bars", "EURUSD", "m1.csv"), "time,open\n");
        var sync = host.App.Services.GetRequiredService<HistoricalDataSyncService>();

        var manifest = sync.CreateManifest(new HistoricalDataSyncRequest { Symbols = ["eurusd", "GBPUSD"] });
        Assert.Equal(["bars/EURUSD/m1.csv"], manifest.Files.Select(file => file.RelativePath));
        Assert.Equal(1, HistoricalDataSyncService.CountBlockingIssues(manifest));

        var factory = host.App.Services.GetRequiredService<RemoteWorkerClientFactory>();
        var request = new HistoricalDataSyncRequest { Symbols = ["EURUSD"] };
        var outcome = await sync.ApplyDataToWorkerAsync(factory.CreateClient("w1"), request, CancellationToken.None);
        Assert.False(outcome.WorkerResult.Success);
        Assert.Equal(1, outcome.RequiredFileCount);
        Assert.Equal(0, outcome.UploadedFileCount);
    }
}
