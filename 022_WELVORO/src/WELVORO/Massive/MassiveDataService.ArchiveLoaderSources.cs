/*
 * Checks request scopes against an archive index window and runs a per-source loader that fetches
 * archive summaries under a shared concurrency limit. The loader's public fields are set before
 * its methods run: the semaphore, the sources, the results array, the selection windows and the
 * owning service. Each source index fetches into its own result slot, and archive opening draws
 * paths, compression and a disk-space callback from the owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class ArchiveIndex
    {
        /// <summary>
        /// Returns true at the first check the scope fails. It returns false only when every range,
        /// UTC-kind and ordering check passes and the branch for the scope's certified-empty state
        /// accepts it.
        /// </summary>
        internal bool IsRequestValid(MassiveDataService.ManifestScope scope)
        {
            if (scope is null)
                return true;
            if (string.IsNullOrWhiteSpace(scope.Symbol))
                return true;
            if (string.IsNullOrWhiteSpace(scope.SecurityIdentity))
                return true;
            if (scope.FromUtc.Kind != DateTimeKind.Utc)
                return true;
            if (scope.ToUtc.Kind != DateTimeKind.Utc)
                return true;
            if (scope.FromUtc < Window.FromUtc)
                return true;
            if (scope.ToUtc > Window.ToUtc)
                return true;
            if (scope.FromUtc >= scope.ToUtc)
                return true;
            if (scope.Records < 0)
                return true;

            // With a certified-empty flag, false needs the flag false, zero records, a SHA-256 hex
            // ledger hash and a non-blank reason.
            if (scope.CertifiedEmpty.HasValue)
            {
                if (scope.CertifiedEmpty.Value)
                    return true;
                if (scope.Records != 0)
                    return true;
                if (!IsSha256Hex(scope.ProviderUnavailableLedgerSha256))
                    return true;
                return string.IsNullOrWhiteSpace(scope.Reason);
            }

            // Without a certified-empty flag, false needs no ledger hash, no reason, zero missing
            // conditions, a checked count equal to Records and a matching condition policy.
            if (scope.ProviderUnavailableLedgerSha256 != null)
                return true;
            if (scope.Reason != null)
                return true;
            if (scope.MissingConditions != 0)
                return true;
            if (scope.ConditionsChecked != scope.Records)
                return true;
            return scope.ConditionPolicy != Resources.Messages.KL();
        }
    }

    private sealed partial class SourceArchiveLoader
    {
        /// <summary>
        /// Shared by every ProcessSourcesAsync call, so it caps how many sources fetch at once.
        /// </summary>
        public SemaphoreSlim Semaphore;
        public MassiveDataService.LoadOptions Manifest;
        public string SourceKey;
        public CancellationToken Cancellation;
        public bool HasCompleted;
        public MassiveDataService Owner;
        public string ProviderName;
        public DateTime StartDate;
        public long RecordCount;
        public Task PendingTask;
        /// <summary>
        /// Must be at least as long as Sources, since each index writes only its own slot.
        /// </summary>
        public MassiveDataService.ArchiveSummary[] Results;
        public List<MassiveDataService.SymbolScope> Sources;
        public string CacheRoot;
        public string Version;
        public Dictionary<string, IReadOnlyList<MassiveQuoteArchive.SelectionWindow>> SelectionWindows;
        public long Offset;
        public string Tag;
        public FileStream OutputStream;
        public global::Archive.ArchiveLoader Archive;
        public Stopwatch Timer;
        public string ErrorMessage;

        internal async ValueTask ProcessSourcesAsync(int index, CancellationToken cancellationToken)
        {
            await Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                Results[index] = await FetchSourceAsync(Sources[index], cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a failed or cancelled fetch still frees its slot for the
                // remaining sources.
                Semaphore.Release();
            }
        }

        internal string BuildCacheKey(string key)
        {
            // A null Manifest or hash falls back to a fixed suffix, so these keys never include a
            // manifest hash.
            return $"{CacheRoot}{Resources.Messages.Kl()}{key}{Resources.Messages.O()}{Manifest?.Sha256 ?? Resources.Messages.M()}";
        }

        /// <summary>
        /// Uses the stored Cancellation token rather than one passed in. SelectionWindows must be
        /// non-null, since its keys are copied to an array.
        /// </summary>
        internal Task<global::Archive.ArchiveLoader> FetchArchiveAsync(string key) => global::Archive.ArchiveLoader.OpenAsync(
            Owner.archiveRoot,
            ProviderName,
            key,
            StartDate,
            SelectionWindows.Keys.ToArray(),
            Cancellation,
            SelectionWindows,
            Owner.FilteredArchiveCompression,
            new Action<string>(Owner.ReserveDiskSpace),
            null,
            null);
    }
}
