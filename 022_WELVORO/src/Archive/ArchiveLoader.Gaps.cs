using WELVORO.Massive;
using WELVORO.Massive.Models;

namespace Archive;

/// <summary>
/// The small state objects the loader's queries and writers close over.
/// </summary>
internal sealed partial class ArchiveLoader
{
    /// <summary>Shared selectors passed to the loader's LINQ queries.</summary>
    private sealed class FuncCache
    {
        public static readonly FuncCache Instance = new();

        internal bool IsNonHexCharacter(char value) => !Uri.IsHexDigit(value);
    }

    /// <summary>Checks that a stored manifest is the expected archive, whole on disk.</summary>
    private sealed class BlockVerifier
    {
        public required MassiveQuoteArchive.ArchiveManifest Expected { get; init; }
        public required string Root { get; init; }
        public required string Prefix { get; init; }
        public CancellationToken Cancellation { get; init; }

        /// <summary>
        /// True when the manifest is of the expected symbol and storage schema, covers exactly the
        /// expected coverage and every block it names verifies.
        /// </summary>
        internal async Task<bool> VerifyAsync(MassiveQuoteArchive.ArchiveManifest manifest)
        {
            var coverage = MassiveQuoteArchive.MergeCoverage(manifest);
            var expected = MassiveQuoteArchive.MergeCoverage(Expected);
            if (manifest.Symbol != Prefix || manifest.StorageSchema != Expected.StorageSchema
                || !MassiveQuoteArchive.Contains(coverage, expected) || !MassiveQuoteArchive.Contains(expected, coverage))
                return false;
            try
            {
                await MassiveQuoteArchive.ComputeArchiveDigestAsync(Root, manifest, Cancellation).ConfigureAwait(false);
                return true;
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException)
            {
                return false;
            }
        }
    }

    private sealed class FingerprintFilter
    {
        public required string ExpectedFingerprint { get; init; }

        internal bool IsFingerprintMatch(MassiveQuoteArchive.SourceReceipt source) => source.SelectionFingerprint == ExpectedFingerprint;
    }

    private sealed class FingerprintMatcher
    {
        public string Fingerprint = string.Empty;

        internal bool MatchesFingerprint(MassiveQuoteArchive.SourceReceipt source) => source.SelectionFingerprint == Fingerprint;
    }

    /// <summary>Finds the stored plan of a source day under one of its date keys.</summary>
    private sealed class ImportContext
    {
        public required ArchiveLoader Archive { get; init; }
        public string? Key { get; set; }

        internal string ToStoragePath(string dateKey) =>
            Path.Combine(Archive.cohortFolder, dateKey.Replace(Resources.Messages.BR(), Resources.Messages.DJ(), StringComparison.Ordinal), FileNameToken(Archive.sourceFingerprint));

        internal bool KeyMatches(string dateKey) =>
            dateKey.Replace(Resources.Messages.BR(), Resources.Messages.DJ(), StringComparison.Ordinal) == Key;
    }

    /// <summary>Matches a filtered-source receipt against the loader's checkpoints.</summary>
    private sealed class FileMatchFilter
    {
        public ArchiveLoader Owner = null!;
        public MassiveFilteredSourceReceipt? Receipt;
        public KeyValuePair<string, string>? SelectedEntry;

        /// <summary>The receipt's manifest entry that names one of this loader's checkpoints.</summary>
        internal bool HasChangedCount(KeyValuePair<string, string> entry) =>
            Owner.EnumerateEntries().Any(candidate => Owner.IsScoped(entry.Key, candidate.Path));

        /// <summary>A checkpoint's selected count that differs from the receipt's.</summary>
        internal bool HasChangedCount(KeyValuePair<string, long> entry) =>
            Receipt!.SelectedSymbolRecords.GetValueOrDefault(entry.Key) != entry.Value;

        /// <summary>The checkpoint the receipt names or, without one, the first that exists.</summary>
        internal bool MatchesCandidate((string Path, string Key) candidate) =>
            SelectedEntry is { Key: { } named } ? Owner.IsScoped(named, candidate.Path) : File.Exists(candidate.Path);
    }

    private sealed class PayloadWriter
    {
        public byte[] Payload = [];

        internal Task WritePayloadAsync(Stream stream, CancellationToken cancellationToken) =>
            stream.WriteAsync(Payload, cancellationToken).AsTask();
    }

    /// <summary>Checks stored blocks and writes the checkpoint pointer.</summary>
    private sealed class FileIntegrityChecker
    {
        public string Directory = string.Empty;
        public byte[] Payload = [];

        /// <summary>A block whose file is missing or not of its recorded length.</summary>
        internal bool IsMissingOrCorrupt(MassiveQuoteArchive.ArchiveBlock block)
        {
            string path = Path.Combine(Directory, block.Path);
            return !File.Exists(path) || new FileInfo(path).Length != block.Bytes;
        }

        internal Task WritePayloadAsync(Stream stream, CancellationToken cancellationToken) =>
            stream.WriteAsync(Payload, cancellationToken).AsTask();
    }

    /// <summary>The commit marker: the pending file, its folder and the SHA-256 of its bytes.</summary>
    private sealed record ReceiptTriple<TFile, TFolder, THash>(TFile File, TFolder Folder, THash Sha256);
}
