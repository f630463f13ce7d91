/*
 * Records one identity's coverage attempt into a shared archive file. RecordAsync filters the
 * receipts and checks the range order, then takes an in-process lock and a cross-process lock on
 * the archive's path. Under both locks it reads the archive, keeps the other entries, adds new
 * observations and rewrites the file. The locks are released in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Core.Concurrency;

namespace WELVORO.Data.Loading
{
    public static partial class MarketDataCoverage
    {
        public static async global::System.Threading.Tasks.Task RecordAsync(MarketDataCoverageIdentity identity, global::System.Collections.Generic.IReadOnlyList<MarketDataCoverageReceipt> attemptedReceipts, MarketDataCoverageRange attemptedRange, string coveragePath, global::System.Threading.CancellationToken cancellationToken)
        {
            // Resolving the full path first means different spellings of one file share both locks
            // and the hash key.
            coveragePath = global::System.IO.Path.GetFullPath(coveragePath);
            RecordContext context = new RecordContext();
            context.Identity = identity;
            // This is set before filtering because IsRecheckDue is a method of this context.
            context.RecheckAfter = global::System.DateTime.UtcNow;
            MarketDataCoverageReceipt[] receipts = attemptedReceipts.Where(context.IsRecheckDue).ToArray();
            // With no range and no due receipts there is nothing to write, so it returns before
            // taking any lock.
            if (attemptedRange is null && receipts.Length == 0)
                return;
            if (attemptedRange is not null)
                EnsureUtcOrder(attemptedRange.FromUtc, attemptedRange.ToUtc);
            IDisposable handle = await archiveLock.AcquireAsync(coveragePath, cancellationToken).ConfigureAwait(false);
            try
            {
                // The lock file sits beside the archive and is keyed by the hex SHA-256 of the
                // full path, so writers of the same archive contend.
                IDisposable fileLock = await CrossProcessFileLock.AcquireAsync(global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(coveragePath), ".coverage.lock"), global::System.Convert.ToHexString(global::System.Security.Cryptography.SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(coveragePath))), cancellationToken).ConfigureAwait(false);
                try
                {
                    CoverageSnapshot current = ReadArchive(coveragePath);
                    context.Archive = ComputeArchiveFingerprint(coveragePath);
                    // Existing entries that fail IsOtherIdentity are dropped here; the
                    // observations added next take their place.
                    System.Collections.Generic.List<FingerprintedCoverageEntry> entries = current.Entries.Where(context.IsOtherIdentity).ToList();
                    entries.AddRange(receipts.Where(context.HasArchiveIfObserved).Select(context.CreateObservation));
                    await WriteArchiveAsync(coveragePath, entries, AppendProvisional(current.Provisional, context.Identity, attemptedRange), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The file lock is released inside the outer try, so the in-process lock is
                    // always freed last.
                    fileLock?.Dispose();
                }
            }
            finally
            {
                handle?.Dispose();
            }
        }
    }
}
