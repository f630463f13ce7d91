/*
 * Drives IndexUniverseStore over a temporary folder. It checks listing when the folder is empty,
 * importing one snapshot dataset and filtering the list by index id. It also checks that a
 * re-import that differs is refused, and that a read is refused when its version could escape the
 * folder or is not installed. Dataset fixes the index, version, source and coverage and varies
 * only the symbols, so each import differs only where a test says.
 */
using WELVORO.Api.Services;
using WELVORO.Engine;
using Xunit;

namespace WELVORO.Tests.DataRisk5;

/// <summary>
/// The index-universe store over an empty folder: an imported snapshot is listed with its
/// coverage, a re-import must match it byte for byte, and a read checks the id and version first.
/// </summary>
public sealed class IndexUniverseStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("index-universe-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static IndexUniverseDataset Dataset(params string[] symbols) => new()
    {
        IndexId = "SP500",
        Version = "2024.1",
        Source = "test",
        SourceUrl = "https://example.test/sp500",
        RetrievedAtUtc = new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc),
        CoverageStart = new DateOnly(2024, 1, 2),
        CoverageEnd = new DateOnly(2024, 1, 31),
        Snapshots = [new IndexUniverseSnapshot { EffectiveDate = new DateOnly(2024, 1, 2), Symbols = [.. symbols] }],
    };

    [Fact]
    public void An_imported_snapshot_is_listed_and_a_changed_reimport_is_refused()
    {
        var store = new IndexUniverseStore(_folder);
        Assert.Empty(store.List());

        store.Import(Dataset("AAPL", "MSFT"));
        // An identical second import is accepted and still lists as one entry.
        store.Import(Dataset("AAPL", "MSFT"));
        var listed = Assert.Single(store.List("SP500"));
        // The listing carries the version, the coverage end and the snapshot count, here the
        // single snapshot.
        Assert.Equal(("2024.1", new DateOnly(2024, 1, 31), 1), (listed.Version, listed.CoverageEnd, listed.SnapshotCount));
        Assert.Empty(store.List("NDX100"));

        // The same index and version with a different symbol set is refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Import(Dataset("AAPL")));
        Assert.Throws<ArgumentException>(() => store.Import(Dataset("AAPL") with { IndexId = "DAX" }));
    }

    [Fact]
    public void A_read_refuses_a_version_that_could_leave_the_folder_or_is_not_installed()
    {
        var store = new IndexUniverseStore(_folder);
        // A version containing ".." is refused as an argument error.
        Assert.Throws<ArgumentException>(() => store.Get("combinedindex", "../secret"));
        Assert.Contains("not installed", Assert.Throws<ArgumentException>(() => store.Get("combinedindex", "2024.1")).Message);
    }
}
