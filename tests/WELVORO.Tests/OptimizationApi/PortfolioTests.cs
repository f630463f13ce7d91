/*
 * Uses the portfolio optimization result store from a started host. It checks how a job's status
 * is written and read back, how the candidate page of a job with no candidates looks, and how
 * deleting a job moves its folder aside.
 */
using Microsoft.Extensions.DependencyInjection;
using WELVORO.Api.Services;
using WELVORO.Optimization.Portfolio;
using WELVORO.Tests.Api;
using Xunit;

namespace WELVORO.Tests.OptimizationApi;

public class PortfolioTests
{
    [Fact]
    public async Task TheStartsPortfolioStoreKeepsAJobsStatusAndMovesADeletedJobAside()
    {
        await using var api = await ApiHost.StartAsync();
        var store = api.App.Services.GetRequiredService<PortfolioOptimizationResultSerializer>();
        // An unknown job gives null from every read and from the move, not an exception.
        Assert.Null(await store.LoadCandidatesPageAsync("po-missing", 0, 10, default));
        Assert.Null(await store.LoadRequestAsync("po-missing"));
        Assert.Null(await store.MoveJobFolderToDeletedAsync("po-missing"));
        // A job id that climbs out of the store folder is refused with an ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadStatusAsync("../po-escape", default));

        var started = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Saving a status is enough to make the job known; no candidates have been written.
        await store.UpdateStatusAsync("po-1", new PortfolioOptimizationStatusResponse { Id = "po-1", Status = PortfolioJobStatus.Cancelling, StartedAtUtc = started, CompletedCandidates = 3, TotalCandidates = 10 }, default);
        var status = await store.LoadStatusAsync("po-1", default);
        Assert.Equal((PortfolioJobStatus.Cancelling, started, 3), (status!.Status, status.StartedAtUtc, status.CompletedCandidates));
        var page = await store.LoadCandidatesPageAsync("po-1", 0, 10, default);
        // A known job with no candidates gives an empty page, with HasMore false, rather than
        // null.
        Assert.Equal((0, false), (page!.TotalCandidates, page.HasMore));

        // The move returns the new folder path. Once the folder is moved, the job's status can no
        // longer be loaded.
        var moved = await store.MoveJobFolderToDeletedAsync("po-1");
        Assert.True(Directory.Exists(moved));
        Assert.Null(await store.LoadStatusAsync("po-1", default));
    }
}
