using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    /// <summary>
    /// Resolves the manifest file of a block directory that satisfies the expected manifest.
    /// The saved manifest is returned as is when it verifies. When its coverage strictly exceeds
    /// the expected one, the newest generation manifest is tried instead. Returns null when
    /// neither matches.
    /// </summary>
    private async Task<string?> WriteBlockAsync(string directory, string symbol, DateTime day, MassiveQuoteArchive.ArchiveManifest expected, CancellationToken cancellationToken)
    {
        var verifier = new BlockVerifier
        {
            Expected = expected,
            Root = directory,
            Prefix = symbol,
            Cancellation = cancellationToken
        };

        string manifestPath = Path.Combine(directory, Resources.Messages.ManifestFileName());
        if (!File.Exists(manifestPath))
            return null;

        var current = await MassiveQuoteArchive.LoadManifestAsync(manifestPath, symbol, day, true, cancellationToken).ConfigureAwait(false);
        if (await verifier.VerifyAsync(current).ConfigureAwait(false))
            return manifestPath;

        // A non-null description ends the search before any generation is tried.
        if (MassiveQuoteArchive.DescribeManifest(current) != null)
            return null;

        var currentCoverage = MassiveQuoteArchive.MergeCoverage(current);
        var expectedCoverage = MassiveQuoteArchive.MergeCoverage(expected);
        // Fallback happens only when the saved coverage strictly exceeds the expected one: it must
        // contain it and not be contained by it, so equal coverage also returns null.
        if (!MassiveQuoteArchive.Contains(currentCoverage, expectedCoverage)
            || MassiveQuoteArchive.Contains(expectedCoverage, currentCoverage))
            return null;

        var refreshed = await LoadManifestAsync(directory, symbol, day, CohortFingerprint, cancellationToken).ConfigureAwait(false);
        // On success the path names the generation file, not the saved manifest.
        return refreshed != null && await verifier.VerifyAsync(refreshed).ConfigureAwait(false)
            ? Path.Combine(directory, refreshed.Generation + Resources.Messages.GenerationFileSuffix())
            : null;
    }

    /// <summary>
    /// Opens the saved manifest of a symbol's archive day. A non-empty manifest whose sources all
    /// carry the given fingerprint is returned directly. Otherwise the generation manifest is
    /// consulted and preferred only when the saved manifest's coverage contains it.
    /// </summary>
    internal static async Task<MassiveQuoteArchive.ArchiveManifest?> OpenManifestAsync(string archiveRoot, string symbol, DateTime day, string fingerprint, CancellationToken cancellationToken)
    {
        var filter = new FingerprintFilter { ExpectedFingerprint = fingerprint };

        string archiveDirectory = MassiveQuoteArchive.BuildArchivePath(archiveRoot, symbol, day);
        string manifestPath = Path.Combine(archiveDirectory, Resources.Messages.ManifestFileName());
        if (!File.Exists(manifestPath))
            return null;

        var archive = await MassiveQuoteArchive.LoadManifestAsync(manifestPath, symbol, day, true, cancellationToken).ConfigureAwait(false);
        // The Count check is needed because All is true on an empty list, so an empty manifest
        // falls through to the generation lookup.
        if (archive.Sources.Count > 0 && archive.Sources.All(filter.IsFingerprintMatch))
            return archive;

        var generation = await LoadManifestAsync(archiveDirectory, symbol, day, filter.ExpectedFingerprint, cancellationToken).ConfigureAwait(false);
        // Without a generation manifest, the saved manifest is returned even though its
        // fingerprints did not all match.
        if (generation == null)
            return archive;

        if (MassiveQuoteArchive.DescribeManifest(archive) != null)
            return archive;

        // When the generation's coverage is not contained, null is returned rather than the saved
        // manifest.
        return MassiveQuoteArchive.Contains(MassiveQuoteArchive.MergeCoverage(archive), MassiveQuoteArchive.MergeCoverage(generation))
            ? generation
            : null;
    }
}
