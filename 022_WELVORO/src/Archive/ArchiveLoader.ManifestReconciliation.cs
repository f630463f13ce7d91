/*
 * Reconciles a new archive manifest with the current one and returns null when they cannot be
 * reconciled. The current manifest must pass DescribeManifest and block checks, and its coverage
 * must strictly contain the new one. A stored manifest with matching sources yields its generation
 * file path. Otherwise a record linking both generations is written atomically and the new
 * manifest key is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Data.Loading;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    private async Task<string> ReconcileManifestsAsync(string cacheRoot,
        MassiveQuoteArchive.ArchiveManifest currentEntry,
        MassiveQuoteArchive.ArchiveManifest newEntry,
        CancellationToken cancellationToken)
    {
        var checker = new FileIntegrityChecker();
        // The checker carries shared state: this Directory drives the block checks, and the
        // Payload set later is what WritePayloadAsync writes.
        checker.Directory = cacheRoot;

        if (MassiveQuoteArchive.DescribeManifest(currentEntry) != null)
            return null;

        if (currentEntry.Blocks.Any(checker.IsMissingOrCorrupt))
            return null;

        var currentCoverage = MassiveQuoteArchive.MergeCoverage(currentEntry);
        var newCoverage = MassiveQuoteArchive.MergeCoverage(newEntry);
        // Containment must hold one way only, so equal coverage also returns null.
        if (!MassiveQuoteArchive.Contains(currentCoverage, newCoverage)
            || MassiveQuoteArchive.Contains(newCoverage, currentCoverage))
            return null;

        await MassiveQuoteArchive.ComputeArchiveDigestAsync(
                cacheRoot, currentEntry, cancellationToken)
            .ConfigureAwait(false);

        var stored = await LoadManifestAsync(
                cacheRoot, newEntry.Symbol, newEntry.StartUtc,
                CohortFingerprint, cancellationToken)
            .ConfigureAwait(false);
        // A matching stored manifest skips key computation and the write entirely.
        if (stored != null && SourcesMatch(stored, newEntry))
        {
            return Path.Combine(cacheRoot,
                stored.Generation + Resources.Messages.GenerationFileSuffix());
        }

        var manifestKey = await MassiveQuoteArchive.ComputeManifestKeyAsync(
                cacheRoot, newEntry, cancellationToken)
            .ConfigureAwait(false);

        checker.Payload = JsonSerializer.SerializeToUtf8Bytes(
            new ArchiveQuote
            {
                CohortFingerprint = CohortFingerprint,
                Generation = newEntry.Generation,
                ManifestSha256 = newEntry.ContentSha256,
                RetainedCurrentGeneration = currentEntry.Generation,
                RetainedCurrentSha256 = currentEntry.ContentSha256
            }, Options);

        // The target path depends only on the cache root and cohort fingerprint, not on the
        // symbol.
        await AmmbAtomicFileWriter.WriteAsync(
                BuildManifestPath(cacheRoot, CohortFingerprint),
                checker.WritePayloadAsync, cancellationToken)
            .ConfigureAwait(false);

        return manifestKey;
    }
}
