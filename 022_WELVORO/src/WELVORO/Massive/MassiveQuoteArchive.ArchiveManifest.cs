using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public static partial class MassiveQuoteArchive
{
    /// <summary>Ticks asked for in one REST page, and held in one stored block.</summary>
    internal const int PageSize = 50000;

    /// <summary>
    /// The manifest of one symbol's UTC-day quote archive: its window, storage schema, the blocks
    /// written so far and the sources they came from. Complete, ContentSha256 and ManifestBytes
    /// are set when the manifest is written.
    /// </summary>
    public sealed class ArchiveManifest
    {
        public int Version { get; set; } = 1;
        public string Symbol { get; set; } = string.Empty;
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public string Generation { get; set; } = Guid.NewGuid().ToString("N");
        public string StorageSchema { get; set; } = FullStorageSchema;
        public string? EligibilityPolicy { get; set; }
        public IReadOnlyList<string> OmittedSourceFields { get; set; } = [];
        public long Records { get; set; }
        public bool Complete { get; set; }
        public List<ArchiveBlock> Blocks { get; set; } = [];
        public List<SourceReceipt> Sources { get; set; } = [];
        public string? SourceObjectKey { get; set; }
        public string? SourceSha256 { get; set; }
        /// <summary>Where a partial REST source left off; null once the source is exhausted.</summary>
        public string? NextPageUrl { get; set; }
        /// <summary>For a derived (execution-core) archive: the manifest it was made from.</summary>
        public string? DerivedFromManifestSha256 { get; set; }
        public string? DerivedFromManifestFile { get; set; }
        /// <summary>The SHA-256 of the stored manifest bytes; set on load and write, never stored.</summary>
        [JsonIgnore] public string? ContentSha256 { get; set; }
        [JsonIgnore] public long ManifestBytes { get; set; }
    }

    /// <summary>
    /// Reads the manifest at <paramref name="path"/> and checks it belongs to the symbol and UTC day
    /// asked for, that its record count is the sum of its blocks and, when
    /// <paramref name="requireComplete"/> is set, that it was finalized.
    /// </summary>
    internal static async Task<ArchiveManifest> LoadManifestAsync(string path, string symbol, DateTime startUtc, bool requireComplete, CancellationToken cancellationToken)
    {
        byte[] bytes = await ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        ArchiveManifest manifest = JsonSerializer.Deserialize<ArchiveManifest>(bytes, JsonOptions)
            ?? throw new InvalidDataException($"Massive quote manifest {path} is empty.");
        if (manifest.Symbol != symbol || manifest.StartUtc != startUtc || manifest.EndUtc != startUtc.AddDays(1)
            || (requireComplete && !manifest.Complete) || manifest.Records != manifest.Blocks.Sum(static block => (long)block.Records))
            throw new InvalidDataException($"Massive quote manifest {path} does not describe a complete {symbol} archive for {startUtc:yyyy-MM-dd}.");
        manifest.ContentSha256 = ComputeSha256Hex(bytes);
        manifest.ManifestBytes = bytes.Length;
        return manifest;
    }

    /// <summary>The length of a seekable stream; null when it cannot be known up front.</summary>
    private static long? BoundedLength(Stream stream) => stream.CanSeek ? stream.Length : null;

    /// <summary>One stored block file of an archive and the ticks it holds.</summary>
    public sealed class ArchiveBlock
    {
        public string Path { get; set; } = string.Empty;
        public string? Codec { get; set; }
        public long Bytes { get; set; }
        public long? BodyBytes { get; set; }
        public string? Sha256 { get; set; }
        public int Records { get; set; }
        public long? FirstNs { get; set; }
        public long? LastNs { get; set; }
        public long FirstRecordOrdinal { get; set; }
        public long LastRecordOrdinal { get; set; }
        public string? SourceObjectKey { get; set; }
        public string? SourceSha256 { get; set; }
        public string? Transport { get; set; }
        public DateTime? CoverageStartUtc { get; set; }
        public DateTime? CoverageEndUtc { get; set; }
        /// <summary>The block's first and last record positions in its source object.</summary>
        public long? SourceFirstRecordOrdinal { get; set; }
        public long? SourceLastRecordOrdinal { get; set; }
    }

    /// <summary>The provider object an archive's records were taken from, and what it covers.</summary>
    public sealed class SourceReceipt
    {
        public string Transport { get; set; } = string.Empty;
        public string? ObjectKey { get; set; }
        public string? Sha256 { get; set; }
        public DateTime SourceDate { get; set; }
        public long SourceRecords { get; set; }
        public long StoredRecords { get; set; }
        public DateTime CoverageStartUtc { get; set; }
        public DateTime CoverageEndUtc { get; set; }
        public string? SelectionFingerprint { get; set; }
        public List<SelectionWindow>? SelectionWindows { get; set; }
        public List<SelectionWindow>? ProvenSelectionWindows { get; set; }
        public bool SelectionWindowsVerified { get; set; }
        public string? ScopeEvidenceSha256 { get; set; }
    }

    /// <summary>A half-open [StartUtc, EndUtc) span selected from a source.</summary>
    public readonly record struct SelectionWindow(DateTime StartUtc, DateTime EndUtc);

    /// <summary>The blocks stored for one archive day.</summary>
    private sealed record DayEntry(DateTime Day, List<ArchiveBlock> Blocks);
}
