/*
 * Re-verifies a stored quote archive under two nested locks and totals the selected byte counts
 * recorded in JSON receipt files. VerifyArchiveAsync reloads the manifest from disk, checks its
 * blocks, computes its digest, and then either returns it unchanged or rewrites the archive.
 * MeasureSelectedBytesAsync reads every matching receipt in two subfolders and sums their
 * SelectedBytes values.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<MassiveQuoteArchive.ArchiveManifest> VerifyArchiveAsync(string directory, string archiveFolder, MassiveQuoteArchive.ArchiveManifest manifest, CancellationToken cancellationToken)
    {
        // The full path is the key, so different spellings of one directory share a single lock.
        using (await QuoteLocks.AcquireAsync(Path.GetFullPath(directory), cancellationToken).ConfigureAwait(false))
        {
            // Taken inside the per-directory lock, so both are held for the whole verify-and-write
            // sequence.
            using (await CrossProcessFileLock.AcquireAsync(Path.Combine(archiveRoot, Resources.ArchiveLayout.bQ()), Resources.ArchiveLayout.Kr(), cancellationToken).ConfigureAwait(false))
            {
                // The manifest is reloaded from disk; the caller's copy supplies only Symbol and
                // StartUtc.
                MassiveQuoteArchive.ArchiveManifest current = await MassiveQuoteArchive.LoadManifestAsync(Path.Combine(archiveFolder, Resources.ArchiveLayout.KP()), manifest.Symbol, manifest.StartUtc, true, cancellationToken).ConfigureAwait(false);
                VerifyArchiveBlocks(archiveFolder, current);
                await MassiveQuoteArchive.ComputeArchiveDigestAsync(archiveFolder, current, cancellationToken).ConfigureAwait(false);
                // Execution-core descriptors are returned as loaded, without being rewritten.
                if (MassiveQuoteArchive.IsExecutionCoreDescriptor(current))
                {
                    return current;
                }

                return await WriteArchiveAsync(archiveFolder, current, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task<long> MeasureSelectedBytesAsync(string directory, CancellationToken cancellationToken)
    {
        long totalBytes = 0L;
        // A missing directory totals zero instead of throwing.
        if (!Directory.Exists(directory))
        {
            return totalBytes;
        }

        foreach (string subDirectory in new string[] { Resources.ArchiveLayout.bk(), Resources.ArchiveLayout.bI() })
        {
            string path = Path.Combine(directory, subDirectory);
            if (!Directory.Exists(path))
            {
                continue;
            }

            foreach (string file in Directory.EnumerateFiles(path, Resources.ArchiveLayout.kx()))
            {
                byte[] bytes = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
                // A receipt that deserializes to null, such as the JSON literal null, is rejected.
                MassiveFilteredSourceReceipt receipt = JsonSerializer.Deserialize<MassiveFilteredSourceReceipt>(bytes, jsonOptions)
                    ?? throw new InvalidDataException(Resources.ArchiveLayout.kY());
                if (receipt.SelectedBytes < 0L)
                {
                    throw new InvalidDataException(Resources.ArchiveLayout.ky());
                }

                // Checked addition makes an overflowing total throw instead of wrapping to a
                // negative value.
                totalBytes = checked(totalBytes + receipt.SelectedBytes);
            }
        }

        return totalBytes;
    }
}
