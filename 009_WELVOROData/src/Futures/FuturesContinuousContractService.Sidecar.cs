/*
 * Stores per-series futures build state on disk. It prunes frozen roll offsets for one root while
 * holding a per-series lock, and it reads and writes a JSON sidecar that holds a
 * continuous-contract build result. Reading returns null when the sidecar is missing or a
 * companion file with an extra suffix sits beside it. Writing serializes to a uniquely named temp
 * file in the same directory, then moves it over the sidecar.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Futures;
using App.Text;

namespace WELVORO.Data.Futures;

public sealed partial class FuturesContinuousContractService
{
    /// <summary>
    /// Drops every stored offset whose Root equals requestedRoot, ignoring case, and returns how
    /// many were dropped. For example, 5 stored offsets with 2 matching leave 3 to rewrite, and the
    /// method returns 2.
    /// </summary>
    public async Task<int> EnsureApplicableOffsetsFrozenAsync(
        string requestedRoot,
        string providerRoot,
        string root,
        string symbol,
        CancellationToken cancellationToken = default)
    {
        using IDisposable seriesLock = await AcquireSeriesLockAsync(providerRoot, root, symbol, cancellationToken).ConfigureAwait(false);
        string seriesRootPath = GetFrozenOffsetsPath(providerRoot, root, symbol);
        IReadOnlyList<FuturesFrozenRollOffset> existingOffsets = FuturesRollOffsetStore.Read(seriesRootPath);
        List<FuturesFrozenRollOffset> pendingOffsets = existingOffsets
            .Where(offset => !string.Equals(offset.Root, requestedRoot, StringComparison.OrdinalIgnoreCase))
            .ToList();
        int removedCount = existingOffsets.Count - pendingOffsets.Count;
        // When nothing matched, the store file is left untouched.
        if (removedCount > 0)
        {
            await FuturesRollOffsetStore.WriteAsync(
                    seriesRootPath,
                    NormalizeKey(root),
                    ValidateTicker(symbol).ToUpperInvariant(),
                    pendingOffsets,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return removedCount;
    }

    public async Task<FuturesContinuousBuildResult?> TryReadSidecarAsync(
        string providerRoot,
        string symbol,
        CancellationToken cancellationToken = default)
    {
        string sidecarPath = GetSidecarPath(providerRoot, symbol);
        // The companion file's presence suppresses reading, even when the sidecar itself exists.
        if (!File.Exists(sidecarPath) || File.Exists(sidecarPath + StringTable.LoadText843()))
        {
            return null;
        }

        await using FileStream fileStream = File.OpenRead(sidecarPath);
        return await JsonSerializer.DeserializeAsync<FuturesContinuousBuildResult>(fileStream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteSidecarAsync(
        FuturesContinuousBuildResult result,
        CancellationToken cancellationToken = default)
    {
        string sidecarPath = GetSidecarPath(result.ProviderId, result.Root);
        string? directoryName = Path.GetDirectoryName(sidecarPath);
        Directory.CreateDirectory(directoryName);
        // A new GUID in the temp name keeps concurrent writers from sharing a file, and keeping it
        // in the same directory lets the move stay within one folder.
        string tempPath = Path.Combine(directoryName, StringTable.Literal84() + Path.GetFileName(sidecarPath) + StringTable.Literal84() + Guid.NewGuid().ToString(StringTable.Literal244()) + StringTable.LoadText937());
        try
        {
            await using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(fileStream, result, JsonOptions, cancellationToken).ConfigureAwait(false);
            }

            // The move runs only after the stream is closed, so the sidecar is replaced by a fully
            // written file.
            File.Move(tempPath, sidecarPath, overwrite: true);
        }
        finally
        {
            // The temp file still exists here only if serialization or the move failed or was
            // cancelled.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
