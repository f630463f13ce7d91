/*
 * Locates, reads and edits files for continuous futures series, kept per provider and root. There
 * are two kinds: a JSON sidecar holding a build result, and a JSON list of frozen roll offsets.
 * Both sit under the data folder in a ".continuous" directory, keyed by the normalized provider id
 * and the continuous symbol. Static helpers take the data folder as an argument, while instance
 * methods use the folder given to the constructor. Removing offsets and the instance sidecar read
 * both take a per-series lock before touching any file.
 */
using System.Text.Json;

using WELVORO.Core.Futures;
using WELVORO.Core.Services;

using App.Text;

using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Futures;

public sealed partial class FuturesContinuousContractService
{
    private readonly string cacheRoot;
    private readonly SymbolPropertiesDatabase? symbolDatabase;
    private readonly ILogger? logger;
    private readonly Func<DateTime> clock;

    public FuturesContinuousContractService(
        string dataFolder,
        SymbolPropertiesDatabase? symbolProperties = null,
        ILogger? logger = null,
        Func<DateTime>? utcNow = null)
    {
        // A null or blank folder fails here, before any path is built from it.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);

        cacheRoot = dataFolder;
        symbolDatabase = symbolProperties;
        this.logger = logger;
        // Without a supplied clock, the service reads DateTime.UtcNow on each call.
        clock = utcNow ?? (() => DateTime.UtcNow);
    }

    public static string GetContinuousSymbol(string root) => FuturesSymbology.ContinuousSymbol(root);

    public string GetSidecarPath(string providerId, string root) => GetSidecarPath(cacheRoot, providerId, root);

    public static string GetSidecarPath(string dataFolder, string providerId, string root) {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return Path.Combine(
            dataFolder,
            StringTable.Literal89(),
            NormalizeKey(providerId),
            ".continuous",
            FuturesSymbology.ContinuousSymbol(ValidateTicker(root)) + ".futures-continuous.json");
    }

    public static string GetFrozenOffsetsPath(string dataFolder, string providerId, string root) {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        return Path.Combine(
            dataFolder,
            StringTable.Literal89(),
            NormalizeKey(providerId),
            ".continuous",
            FuturesSymbology.ContinuousSymbol(ValidateTicker(root).ToUpperInvariant()) + ".offsets.json");
    }

    public static IReadOnlyList<FuturesFrozenRollOffset> ReadFrozenOffsets(
        string dataFolder,
        string providerId,
        string root) => FuturesRollOffsetStore.Read(GetFrozenOffsetsPath(dataFolder, providerId, root));

    public static async Task<int> RemoveFrozenOffsetsAsync(
        string dataFolder,
        string providerId,
        string root,
        string fromContract,
        CancellationToken cancellationToken = default) {
        // The lock is held until the method returns, covering the read, the filter and the final
        // write or delete.
        using var gate = await AcquireSeriesLockAsync(dataFolder, providerId, root, cancellationToken).ConfigureAwait(false);
        var path = GetFrozenOffsetsPath(dataFolder, providerId, root);
        // A missing file means there is nothing to remove, so 0 is returned and no file is
        // created.
        if (!File.Exists(path))
            return 0;
        var file = await FuturesRollOffsetStore.ReadExactOffsetsAsync(path, cancellationToken).ConfigureAwait(false);
        // Matching is exact and case-sensitive on the source contract id, and every matching entry
        // is removed.
        var removed = file.Offsets.RemoveAll(x => x.FromContractId.Equals(fromContract, StringComparison.Ordinal));
        if (removed == 0)
            return 0;
        // Removing the last entry deletes the file rather than leaving an empty list behind.
        if (file.Offsets.Count == 0) {
            File.Delete(path);
            return removed;
        }
        await LiveDataFileEditor.WriteAtomicallyAsync(
            path,
            stream => JsonSerializer.SerializeAsync(stream, file, JsonOptions, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        // Example: with three offsets, two of them from the given contract, one is kept and
        // written back, and 2 is returned.
        return removed;
    }

    public static FuturesContinuousBuildResult? ReadSidecarFile(string path) {
        // Returns null both when the sidecar is absent and when a companion file exists whose name
        // is the path plus the StringTable.LoadText843 suffix.
        if (!File.Exists(path) || File.Exists(path + StringTable.LoadText843()))
            return null;

        // FileShare.Read lets other readers open the file while this one deserializes it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return JsonSerializer.Deserialize<FuturesContinuousBuildResult>(stream, JsonOptions);
    }

    public async Task<FuturesContinuousBuildResult> BuildAsync(
        FuturesContinuousBuildOptions options,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(options);
        // Null options throw before any build work starts.
        return await BuildCoreAsync(options, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FuturesContinuousBuildResult?> ReadSidecarAsync(
        string providerId,
        string root,
        CancellationToken cancellationToken = default) {
        // Reads under the same series lock as RemoveFrozenOffsetsAsync, using the constructor's
        // data folder.
        using var _ = await AcquireSeriesLockAsync(
            cacheRoot,
            providerId,
            root,
            cancellationToken).ConfigureAwait(false);

        return ReadSidecarFile(GetSidecarPath(providerId, root));
    }
}
