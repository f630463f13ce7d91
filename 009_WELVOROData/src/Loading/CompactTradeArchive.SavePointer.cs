/*
 * Replaces a pointer file while holding a directory lock, after resolving which partitions the new
 * pointer bytes select. Before overwriting, it copies the old pointer to a file named by its
 * manifest generation.
 */
using System.Text.Json;
using WELVORO.Core.Concurrency;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public static async Task SaveAsync(
        string pointerPath,
        byte[] pointerBytes,
        CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(pointerPath);
        // The lock is held until the method returns, so the compare, backup and write steps run
        // together.
        using var fileLock = await AcquireLockAsync(directory, cancellationToken).ConfigureAwait(false);

        var selection = await ReadCurrentPartitionsAsync(pointerPath, pointerBytes, cancellationToken).ConfigureAwait(false);
        if (selection.Partitions.Count == 1)
        {
            var partition = selection.Partitions[0];
            // With a single partition, its file is read with its expected SHA-256 before the
            // pointer changes, and the bytes are discarded.
            await ReadBytesAsync(partition.Path, partition.Sha256, cancellationToken).ConfigureAwait(false);
        }

        if (File.Exists(pointerPath))
        {
            var existing = await ReadAllBytesAsync(pointerPath, cancellationToken).ConfigureAwait(false);
            // Equal hashes mean the stored pointer already matches, so nothing is backed up or
            // rewritten.
            if (Hash(existing) == selection.PointerSha256)
                return;

            Manifest? manifest;
            try
            {
                manifest = ReadManifest(existing);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException)
            {
                // An unparsable old pointer is still replaced, just without a backup.
                manifest = null;
            }

            if (manifest is not null)
            {
                var backupPath = CombineWithSuffix(directory, manifest.Generation);
                // A backup already present for this generation is never overwritten.
                if (!File.Exists(backupPath))
                    await WriteBytesAsync(backupPath, existing, cancellationToken).ConfigureAwait(false);
            }
        }

        await WriteFileAtomicallyAsync(pointerPath, pointerBytes, cancellationToken).ConfigureAwait(false);
    }
}
