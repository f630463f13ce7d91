/*
 * Runs the named-configuration store against a new temporary data folder for each test, deleted in
 * Dispose. Names are trimmed, matched without regard to case and stored as file names with their
 * case kept. A taken name is refused unless overwrite is set, and an overwrite keeps the existing
 * id. Rename keeps the id, while duplicate and import get new ids and the next free numbered
 * suffix. Names that cannot serve as a plain file name throw ArgumentException.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services;
using WELVORO.Core.Configuration;
using Xunit;

namespace WELVORO.Tests.ManualForward;

/// <summary>Named manual-forward configurations as the store keeps them under the data folder.</summary>
public sealed class ManualForwardConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("mf-config-").FullName;
    private readonly ManualForwardConfigurationStore _store;

    public ManualForwardConfigurationStoreTests() =>
        _store = new ManualForwardConfigurationStore(new WelvoroConfiguration { DataFolder = _dataFolder });

    public void Dispose() => Directory.Delete(_dataFolder, recursive: true);

    /// <summary>
    /// Builds a minimal document whose workspace holds a one-day session range; the store names it
    /// after the name passed to SaveAsync, not after this name argument.
    /// </summary>
    private static ManualForwardConfigurationDocument Document(string name) => new(
        name, 0, null, null, null, null, default, default,
        new ManualForwardWorkspaceConfiguration(new ManualForwardSessionStartRequest(
            "s1", new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc),
            60, 1, false, 0, [], [])));

    [Fact]
    public async Task SavedConfigurationLoadsBackByNameInAnyCaseAndIsListed()
    {
        // The padding is trimmed but the case is kept, which gives the file name checked below.
        var saved = await _store.SaveAsync(" Daily EURUSD ", Document("ignored"), CancellationToken.None);

        // The lookup ignores case.
        var loaded = await _store.LoadAsync("daily eurusd", CancellationToken.None);
        var summary = Assert.Single(await _store.ListAsync(CancellationToken.None));

        Assert.True(File.Exists(Path.Combine(_dataFolder, ManualForwardConfigurationStore.FolderName, "Daily EURUSD.json")));
        Assert.Equal("Daily EURUSD", loaded!.Name);
        Assert.Equal(saved.ConfigurationId, loaded.ConfigurationId);
        // The summary takes its start date from the session request inside the document's
        // workspace.
        Assert.Equal(new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), summary.DateFromUtc);
    }

    [Fact]
    public async Task ATakenNameIsRefusedUnlessOverwriteKeepsItsId()
    {
        var first = await _store.SaveAsync("A", Document("A"), CancellationToken.None);

        // A name that differs only in case counts as taken.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.SaveAsync("a", Document("a"), CancellationToken.None));
        // Passing a different configuration id does not free a taken name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.SaveAsync("A", Document("A"), CancellationToken.None, configurationId: Guid.NewGuid()));
        // The overwrite replaces the saved document but keeps the id from the first save.
        var overwritten = await _store.SaveAsync("A", Document("A"), CancellationToken.None, overwrite: true);

        Assert.Equal(first.ConfigurationId, overwritten.ConfigurationId);
    }

    [Fact]
    public async Task RenameDuplicateAndImportKeepNamesApart()
    {
        var original = await _store.SaveAsync("A", Document("A"), CancellationToken.None);
        await _store.SaveAsync("B", Document("B"), CancellationToken.None);

        // Renaming onto a name already held under another case is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _store.RenameAsync("A", "b", CancellationToken.None));
        var renamed = await _store.RenameAsync("A", "C", CancellationToken.None);
        // The duplicate gets the first free numbered suffix, 2.
        var copy = await _store.DuplicateAsync("C", CancellationToken.None);
        // Importing a document named C gives it suffix 3 because the copy already holds 2, and it
        // gets a new id.
        var imported = await _store.ImportAsync(renamed!, CancellationToken.None);

        Assert.Equal(original.ConfigurationId, renamed!.ConfigurationId);
        Assert.Equal("C (2)", copy!.Name);
        Assert.NotEqual(original.ConfigurationId, copy.ConfigurationId);
        Assert.Equal("C (3)", imported.Name);
        Assert.NotEqual(original.ConfigurationId, imported.ConfigurationId);
        // After the rename, the old name no longer loads.
        Assert.Null(await _store.LoadAsync("A", CancellationToken.None));
    }

    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("a/b")]
    [InlineData("a\\b")]
    public async Task ANameThatCannotNameAFileIsRefused(string name) =>
        await Assert.ThrowsAsync<ArgumentException>(() => _store.SaveAsync(name, Document("x"), CancellationToken.None));
}
