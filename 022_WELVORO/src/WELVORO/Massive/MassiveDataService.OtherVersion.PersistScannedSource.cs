/*
 * Persists a filtered-source receipt for one day. It scans day scopes into an archive loader,
 * waits for a pending task, exports a reconciliation session and certifies the loader with the
 * report's certified quotes. If the report has no proofs and the loader's fingerprint equals the
 * receipt's, the receipt is returned unchanged. Otherwise the proofs are merged into the manifest
 * hashes, a filtered fetch is queued, the fingerprint is copied, and the receipt is processed and
 * stored under the archive key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private async Task<MassiveFilteredSourceReceipt> PersistFilteredSourceAsync(
        MassiveFilteredSourceReceipt receipt,
        IReadOnlyList<MassiveArchiveSecurityWindow> windows,
        IReadOnlyDictionary<string, ArchiveSlice[]> recordsBySymbol,
        IReadOnlyList<SecurityDateRange> proofItems,
        string cohortHash,
        string archiveKey,
        Task pendingTask,
        LoadOptions context,
        CancellationToken cancellationToken)
    {
        await using ArchiveLoader loader = await ScanDayScopesAsync(receipt, windows, recordsBySymbol, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        // The pending task is awaited only after the scan, so the two can overlap. Cancellation
        // ends this wait but does not stop the task.
        await pendingTask.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        ReconciliationReport report = await ExportSessionAsync(
            Resources.Messages.bI(),
            receipt.Source.DayUtc,
            recordsBySymbol,
            receipt.SelectedSymbolRecords,
            receipt.CohortSha256,
            cohortHash,
            cancellationToken,
            proofItems,
            context).ConfigureAwait(continueOnCapturedContext: false);

        // Certification runs before the early-return check, so it happens even when nothing is
        // stored.
        ArchiveLoader.ReceiptManifestState manifestState = await loader.CertifyAsync(null, null, cancellationToken, report.CertifiedQuotes).ConfigureAwait(continueOnCapturedContext: false);

        if (report.Proofs.Count == 0 && loader.SourceFingerprintId == receipt.SourceFingerprintId)
        {
            return receipt;
        }

        foreach (var (key, value) in report.Proofs)
        {
            // The indexer overwrites an existing hash for a duplicate key instead of throwing.
            receipt.ManifestHashes[key] = value;
        }

        await QueueFilteredFetchAsync(
            receipt,
            report,
            Resources.Messages.bI(),
            receipt.Source.DayUtc,
            receipt.CohortSha256,
            cohortHash,
            context,
            cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        receipt.SourceFingerprintId = loader.SourceFingerprintId;

        await ProcessReceiptAsync(receipt, manifestState, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        await StoreReceiptAsync(archiveKey, receipt, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

        return receipt;
    }
}
