/*
 * Certifies a loaded archive and turns it into per-symbol, per-day manifests. On a first call,
 * with no resume state, it checks the receipt against per-symbol counts, flushes, stamps retained
 * blocks with the receipt's provenance, and builds and saves an ArchivePlan. A differing certified
 * selection gives the plan a new source fingerprint and saves it again, rolling back if validation
 * fails. Under a cross-process lock it then writes a commit marker and, for each day whose plans
 * all load, stitches each symbol's blocks into one contiguous manifest. Days with a missing plan
 * are reported as pending, and the loader is marked complete at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using WELVORO.Data.Loading;
using WELVORO.Massive;
using WELVORO.Massive.Models;

namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    /// <summary>
    /// The receipt is needed only when no resume state exists; a resumed loader ignores it. A null
    /// certifiedSelection keeps whatever selection the plan already holds.
    /// </summary>
    public async Task<ReceiptManifestState> CertifyAsync(
        MassiveMarketArchiveReceipt? receipt,
        IReadOnlyDictionary<string, long> symbolCounts,
        CancellationToken cancellationToken,
        Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? certifiedSelection)
    {
        // The flag is set only at the very end, so a call that succeeded cannot be repeated, while
        // one that threw part way may be called again.
        if (isComplete)
            throw new InvalidOperationException(Resources.Messages.ArchiveAlreadyCertified());

        // Captured before resumeState is assigned below, so the result reports true only when a
        // plan existed before this call.
        var resumed = resumeState != null;
        if (resumeState == null)
        {
            if (receipt == null)
                throw new ArgumentNullException(Resources.Messages.ReceiptParameterName());

            Verify(receipt, sourceDate);
            // Every loader symbol gets an entry, and symbols absent from symbolCounts count as
            // zero; for symbols {A, B} and counts {A: 5}, this yields {A: 5, B: 0}.
            var selectedCounts = symbols.ToDictionary(
                symbol => symbol,
                symbol => symbolCounts.TryGetValue(symbol, out var count) ? count : 0L,
                StringComparer.Ordinal);
            if (selectedCounts.Any(pair => pair.Value > receipt.Records))
                throw new InvalidDataException(Resources.Messages.ReceiptCountMismatch());
            // The last written index must lie below the receipt total; with 100 records, index 99
            // passes and 100 throws.
            if (lastWrittenIndex >= receipt.Records)
                throw new InvalidDataException(Resources.Messages.ReceiptCountMismatch());
            // Without selection windows each symbol must hold exactly the receipt's total; with
            // windows, only the upper bound checked above applies.
            if (selectionWindows == null && selectedCounts.Any(pair => pair.Value != receipt.Records))
                throw new InvalidDataException(Resources.Messages.ReceiptCountMismatch());

            // Flushing comes before the provenance loop and the plan snapshot, so both see the
            // state the flush leaves behind.
            await FlushAsync(cancellationToken).ConfigureAwait(false);

            // Retained blocks inherit the provenance of the receipt that produced them.
            foreach (var part in retainedBlocks.Values)
            {
                foreach (var block in part.Manifest.Blocks)
                {
                    block.SourceObjectKey = receipt.ObjectKey;
                    block.SourceSha256 = receipt.Sha256;
                    block.Transport = receipt.Transport;
                }
            }

            // Parts is a list snapshot of the retained blocks' values at this point.
            resumeState = new ArchivePlan
            {
                CohortFingerprint = CohortFingerprint,
                SourceFingerprintId = sourceFingerprint,
                Symbols = symbols,
                Source = receipt,
                Parts = retainedBlocks.Values.ToList(),
                SelectedExpectedCounts = selectedCounts,
                Selection = selectionWindows,
                CertifiedSelection = certifiedSelection
            };
            await ObserveRetainedBlockAsync(resumeState, sourceFingerprint, cancellationToken, null)
                .ConfigureAwait(false);
            // sourceFolder is also the pending path used below whenever pendingBlockKey is null.
            await SaveBlockAsync(sourceFolder, cancellationToken).ConfigureAwait(false);
        }

        // Selections are compared by their JSON under the same Options. A stored null serializes
        // differently from any non-null selection, so supplying one always takes this branch.
        if (certifiedSelection != null &&
            JsonSerializer.Serialize(resumeState.CertifiedSelection, Options) !=
            JsonSerializer.Serialize(certifiedSelection, Options))
        {
            var previousCertifiedSelection = resumeState.CertifiedSelection;
            var previousSourceFingerprintId = resumeState.SourceFingerprintId;
            resumeState.CertifiedSelection = certifiedSelection;

            // A changed certified selection yields a distinct source fingerprint: base id, separator, selection hash.
            var separatorIndex = resumeState.SourceFingerprintId.IndexOf(
                Resources.Messages.FingerprintSeparator(),
                StringComparison.Ordinal);
            // Only the text before the first separator is kept, so repeated changes replace the
            // hash rather than append to it: base, separator, h1 becomes base, separator, h2.
            var baseFingerprint = separatorIndex < 0
                ? resumeState.SourceFingerprintId
                : resumeState.SourceFingerprintId.Substring(0, separatorIndex);
            var selectionHash = MassiveQuoteArchive.ComputeSha256Hex(
                JsonSerializer.SerializeToUtf8Bytes(certifiedSelection, Options));
            resumeState.SourceFingerprintId = string.Concat(
                baseFingerprint,
                Resources.Messages.FingerprintSeparator(),
                selectionHash);
            // Both fields are restored on failure, so the in-memory plan again matches the
            // fingerprint saved earlier.
            try
            {
                ValidateSelection(resumeState);
            }
            catch
            {
                resumeState.CertifiedSelection = previousCertifiedSelection;
                resumeState.SourceFingerprintId = previousSourceFingerprintId;
                throw;
            }
            // The plan is saved beside sourceFolder, in a folder named from the new fingerprint.
            await SaveBlockAsync(
                    Path.Combine(
                        Path.GetDirectoryName(sourceFolder)!,
                        FileNameToken(resumeState.SourceFingerprintId)),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The using declaration holds the lock until the method returns, so it covers the marker
        // write and every manifest write.
        using var archiveLock = await CrossProcessFileLock.AcquireUntilAvailableAsync(
                Path.Combine(dataRoot, Resources.Messages.LockFileName()),
                Resources.Messages.LockDescription(),
                cancellationToken)
            .ConfigureAwait(false);

        var pendingPath = pendingBlockKey ?? sourceFolder;
        var markerDirectory = Path.GetDirectoryName(sourceFolder)!;
        Directory.CreateDirectory(markerDirectory);
        var markerPath = Path.Combine(markerDirectory, Resources.Messages.CommitMarkerFileName());
        var pendingFileName = Path.GetFileName(pendingPath);
        var pendingFolderName = Path.GetFileName(Path.GetDirectoryName(pendingPath));
        var pendingBytes = await File.ReadAllBytesAsync(pendingPath, cancellationToken).ConfigureAwait(false);
        // The marker records the pending file's name, the name of its parent folder and the
        // SHA-256 hex of its current contents.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new ReceiptTriple<string, string, string>(
                pendingFileName,
                pendingFolderName,
                MassiveQuoteArchive.ComputeSha256Hex(pendingBytes)),
            Options);
        await AmmbAtomicFileWriter.WriteAsync(
                markerPath,
                (stream, token) => stream.WriteAsync(payload, token).AsTask(),
                cancellationToken)
            .ConfigureAwait(false);

        var writtenFiles = new List<string>();
        var pendingUtcDays = new List<string>();
        // Days are taken from each part's manifest StartUtc, deduplicated and processed in
        // ascending order.
        foreach (var day in resumeState.Parts.Select(part => part.Manifest.StartUtc).Distinct().Order())
        {
            var plans = new List<ArchivePlan>();
            var missingPlan = false;
            // Every date from midnight to the last tick of the day needs a stored plan; the first
            // one missing stops the loop.
            foreach (var date in MassiveDataService.EnumerateDays(
                         day,
                         day.AddDays(1d).AddTicks(-1L),
                         Resources.Messages.DayRangeKind()))
            {
                var plan = await LoadPlanAsync(date, cancellationToken).ConfigureAwait(false);
                if (plan == null)
                {
                    missingPlan = true;
                    break;
                }

                plans.Add(plan);
            }

            // The day is reported in the invariant-culture day format, and no manifest is written
            // for any symbol on it.
            if (missingPlan)
            {
                pendingUtcDays.Add(day.ToString(Resources.Messages.DayFormat(), CultureInfo.InvariantCulture));
                continue;
            }

            foreach (var symbol in symbols)
            {
                var manifest = MassiveQuoteArchive.CreateDescriptor(symbol, day, MassiveQuoteStorageMode.ExecutionCore);
                var cursor = day;
                // Gathers this symbol's parts for this day from every loaded plan, ordered by
                // coverage start, so they can be checked for contiguity.
                var blocks = plans
                    .SelectMany(plan => plan.Parts.Where(part =>
                        string.Equals(part.Manifest.Symbol, symbol, StringComparison.Ordinal) &&
                        part.Manifest.StartUtc == day))
                    .OrderBy(part => part.CoverageStartUtc)
                    .ToArray();
                foreach (var block in blocks)
                {
                    // Each block must start exactly where the previous one ended, and the first at
                    // midnight. Blocks covering 00:00 to 06:00 and 06:00 to 24:00 pass, but a
                    // second block starting at 07:00 throws.
                    if (block.CoverageStartUtc != cursor)
                        throw new InvalidDataException(Resources.Messages.CoverageGap());

                    // Single throws unless exactly one plan contains this block.
                    var owner = plans.Single(plan => plan.Parts.Contains(block));
                    foreach (var sourceBlock in block.Manifest.Blocks)
                    {
                        await MassiveQuoteArchive.ReadTicksAsync(
                                MassiveQuoteArchive.BuildArchivePath(cohortRoot, symbol, day),
                                sourceBlock,
                                symbol,
                                cancellationToken)
                            .ConfigureAwait(false);
                        // The JSON round trip makes an independent copy, so renumbering it leaves
                        // the plan's own block untouched.
                        var copy = JsonSerializer.Deserialize<MassiveQuoteArchive.ArchiveBlock>(
                            JsonSerializer.Serialize(sourceBlock, Options),
                            Options)!;
                        // Ordinals continue from the manifest's current Records value, checked for
                        // overflow; with Records at 10, a 5-record block gets 10 through 14.
                        copy.FirstRecordOrdinal = manifest.Records;
                        copy.LastRecordOrdinal = checked(manifest.Records + copy.Records - 1L);
                        manifest.Blocks.Add(copy);
                    }

                    // With a quote proof, windows come from the proof, filtering the selected
                    // windows or an empty list. Otherwise certified windows win over selected
                    // ones, and scope evidence is set only when certified windows exist.
                    var selectedWindows = owner.Selection?.GetValueOrDefault(symbol);
                    var certifiedWindows = owner.CertifiedSelection?.GetValueOrDefault(symbol);
                    manifest.Sources.Add(new MassiveQuoteArchive.SourceReceipt
                    {
                        Transport = owner.Source.Transport,
                        ObjectKey = owner.Source.ObjectKey,
                        Sha256 = owner.Source.Sha256,
                        SourceDate = owner.Source.DayUtc,
                        SourceRecords = owner.Source.Records,
                        StoredRecords = block.Manifest.Records,
                        CoverageStartUtc = block.CoverageStartUtc,
                        CoverageEndUtc = block.CoverageEndUtc,
                        SelectionFingerprint = CohortFingerprint,
                        SelectionWindows = owner.QuoteProof is null
                            ? certifiedWindows ?? selectedWindows
                            : owner.QuoteProof.SelectWindows(
                                symbol,
                                selectedWindows ?? new List<MassiveQuoteArchive.SelectionWindow>()),
                        SelectionWindowsVerified = owner.QuoteProof is not null || certifiedWindows != null,
                        ScopeEvidenceSha256 = certifiedWindows == null ? null : owner.ReceiptSha256
                    });
                    cursor = block.CoverageEndUtc;
                }

                // Coverage must reach the next midnight. A symbol with no blocks leaves the cursor
                // at the day's start and throws here, so the empty-blocks case below arises only
                // when blocks existed but carried no data blocks.
                if (cursor != day.AddDays(1d))
                    throw new InvalidDataException(Resources.Messages.CoverageIncomplete());

                var archiveDirectory = MassiveQuoteArchive.BuildArchivePath(cohortRoot, symbol, day);
                Directory.CreateDirectory(archiveDirectory);
                // A path returned by WriteBlockAsync is recorded in place of a manifest; otherwise
                // an empty compressed block is added so the manifest still lists one block.
                if (manifest.Blocks.Count == 0)
                {
                    var writtenBlock = await WriteBlockAsync(archiveDirectory, symbol, day, manifest, cancellationToken)
                        .ConfigureAwait(false);
                    if (writtenBlock != null)
                    {
                        writtenFiles.Add(writtenBlock);
                        continue;
                    }

                    manifest.Blocks.Add(await MassiveQuoteArchive.CompressQuoteBlockAsync(
                            archiveDirectory,
                            manifest,
                            Array.Empty<MassiveQuoteTick>(),
                            cancellationToken,
                            CompressionLevel.SmallestSize)
                        .ConfigureAwait(false));
                }

                var manifestPath = Path.Combine(archiveDirectory, Resources.Messages.ManifestFileName());
                // An existing execution-core manifest with matching sources is kept as it is.
                // Otherwise reconciliation is tried, and a null result falls through to
                // overwriting it.
                if (File.Exists(manifestPath))
                {
                    var existing = await MassiveQuoteArchive.LoadManifestAsync(
                            manifestPath,
                            symbol,
                            day,
                            true,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (MassiveQuoteArchive.IsExecutionCoreDescriptor(existing) && SourcesMatch(existing, manifest))
                    {
                        writtenFiles.Add(manifestPath);
                        continue;
                    }

                    var reconciled = await ReconcileManifestsAsync(archiveDirectory, existing, manifest, cancellationToken)
                        .ConfigureAwait(false);
                    if (reconciled != null)
                    {
                        writtenFiles.Add(reconciled);
                        continue;
                    }
                }

                await MassiveQuoteArchive.WriteManifestAsync(archiveDirectory, manifest, true, cancellationToken)
                    .ConfigureAwait(false);
                writtenFiles.Add(manifestPath);
            }
        }

        // Set only after every day is processed, so an exception anywhere above leaves the loader
        // incomplete.
        isComplete = true;
        return new ReceiptManifestState(writtenFiles, pendingUtcDays, pendingPath, resumed);
    }
}
