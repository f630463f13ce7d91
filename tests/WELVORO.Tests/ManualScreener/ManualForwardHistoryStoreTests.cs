/*
 * Checks the history store for manual-forward sessions under a temporary data folder. Writes
 * queued together leave the last queued record on disk. Deleting a session removes its folder and
 * turns later writes for it into no-ops. Delete reports true only when something was removed, or
 * the first time for a live session that never wrote. Ids that are not plain folder names are
 * refused.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.ManualScreener;

public class ManualForwardHistoryStoreTests
{
    /// <summary>
    /// Builds a record in which only ClosedTradeCount varies, so the tests can tell the writes
    /// apart.
    /// </summary>
    private static ManualForwardHistoryRecord Record(string sessionId, int closedTrades) => new()
    {
        SessionId = sessionId,
        ClosedTradeCount = closedTrades,
        Request = new ManualForwardSessionStartRequest(sessionId, DateTime.UnixEpoch, DateTime.UnixEpoch.AddDays(1), 1, 1, false, 0, [], []),
        Participants = [],
        SnapshotResults = new ManualForwardResultsResponse { SessionId = sessionId },
        ResultsVersion = 1,
        SignalEntries = [],
        SignalDecisions = []
    };

    [Fact]
    public async Task TheNewestQueuedRecordIsReadBackAndADeletedSessionTakesNoMoreWrites()
    {
        var folder = Directory.CreateTempSubdirectory("replays-").FullName;
        try
        {
            var store = new ManualForwardHistoryStore(new WelvoroConfiguration { DataFolder = folder }, NullLogger<ManualForwardHistoryStore>.Instance);
            // Both writes are queued before either is awaited; the one with 2 trades, queued
            // second, is the one that loads.
            await Task.WhenAll(store.QueueWriteAsync(Record("fwd_1", 1)), store.QueueWriteAsync(Record("fwd_1", 2)));
            Assert.Equal(2, (await store.LoadAsync("fwd_1", CancellationToken.None))!.ClosedTradeCount);

            // Deleting an inactive session that has a folder succeeds.
            Assert.True(await store.DeleteAsync("fwd_1", active: false, CancellationToken.None));
            // A write queued after the delete is dropped, so the session does not come back.
            await store.QueueWriteAsync(Record("fwd_1", 3));
            Assert.Null(await store.LoadAsync("fwd_1", CancellationToken.None));
            // The session's folder itself is removed, not just emptied.
            Assert.False(Directory.Exists(Path.Combine(folder, ManualForwardHistoryStore.FolderName, "fwd_1")));

            // A session that never wrote counts as deleted only for a live session, and only once.
            Assert.False(await store.DeleteAsync("fwd_2", active: false, CancellationToken.None));
            Assert.True(await store.DeleteAsync("fwd_3", active: true, CancellationToken.None));
            Assert.False(await store.DeleteAsync("fwd_3", active: true, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task AnIdThatIsNoFolderNameIsRefused()
    {
        var store = new ManualForwardHistoryStore(new WelvoroConfiguration { DataFolder = Path.GetTempPath() }, NullLogger<ManualForwardHistoryStore>.Instance);

        // The refusal is thrown by QueueWriteAsync itself, before a task is returned;
        // Assert.Throws would not see an exception stored inside the task.
        Assert.Throws<ArgumentException>(() => { _ = store.QueueWriteAsync(Record("../fwd_1", 1)); });
        // Delete answers false for such an id rather than throwing, even for a live session.
        Assert.False(await store.DeleteAsync("../fwd_1", active: true, CancellationToken.None));
    }
}
