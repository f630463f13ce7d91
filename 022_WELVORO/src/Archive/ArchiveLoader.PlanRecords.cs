/*
 * Checks that an archive receipt for one UTC day matches the expected provider, dataset, date
 * basis, coverage range and source object. It also decides whether a stored path points at a given
 * metadata root, and declares the plan, block and quote shapes that are stored as camel-case JSON.
 * Verify throws InvalidDataException on any mismatch instead of returning a result. DisposeAsync
 * releases the shared file lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WELVORO.Massive;

namespace Archive;

internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    /// <summary>
    /// Every serialization that uses these options writes and expects camel-case keys, not the C#
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static void Verify(MassiveMarketArchiveReceipt receipt, DateTime day)
    {
        var basis = MassiveDataService.GetDayRange(day, Resources.Messages.bI());
        // The accepted source depends on the transport. One transport requires the dataset's dated
        // key for the day. The other accepts either the formatted key with zero records or a known
        // object key with more than zero stored bytes. Any other transport fails.
        var expectedSource = receipt.Transport == Resources.Messages.dA()
            ? receipt.ObjectKey == MassiveDataService.BuildDatedKey(Resources.Messages.bI(), day)
            : receipt.Transport == Resources.Messages.bK()
              && ((receipt.ObjectKey == string.Format(CultureInfo.InvariantCulture, Resources.Messages.fg(), day) && receipt.Records == 0)
                  || (MassiveDataService.IsKnownObjectKey(receipt.ObjectKey, day) && receipt.StoredBytes > 0));
        // Symbol counts must all be positive and sum to Records. For example, counts 3 and 5
        // require Records of 8. The SHA-256 must be exactly 64 hex characters.
        if (receipt.Version != 2 || receipt.Provider != Resources.Messages.bj() ||
            receipt.Dataset != Resources.Messages.bI() ||
            receipt.DateBasis != Resources.Messages.bL() || receipt.CoverageStartUtc != basis.Item1 ||
            receipt.CoverageEndUtc != basis.Item2 || !expectedSource ||
            receipt.Sha256.Length != 64 ||
            receipt.Sha256.Any(x => !Uri.IsHexDigit(x)) || receipt.DayUtc != day || receipt.Records < 0 ||
            receipt.Symbols == null ||
            receipt.Symbols.Values.Any(x => x <= 0) ||
            receipt.Symbols.Values.Sum() != receipt.Records)
            throw new InvalidDataException(Resources.Messages.fH());
    }

    /// <summary>
    /// Backslashes are normalized so stored paths compare the same on every platform.
    /// </summary>
    private bool IsScoped(string potentialPath, string metadataRoot)
    {
        var candidate = potentialPath.Replace('\\', '/');
        var relative = Path.GetRelativePath(dataRoot, metadataRoot).Replace('\\', '/');
        if (candidate == relative) return true;
        // A rooted path is resolved to its full form and compared ordinally against metadataRoot
        // itself, not the relative form.
        if (Path.IsPathRooted(potentialPath)) return Path.GetFullPath(potentialPath).Equals(metadataRoot, StringComparison.Ordinal);
        // The marker match is case-insensitive only on Windows. The text compared starts one
        // character after the marker's first position.
        var index = candidate.IndexOf(Resources.Messages.Do(), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        return index < 0 ? false : candidate[(index + 1)..] == relative;
    }

    public ValueTask DisposeAsync()
    {
        // There is no asynchronous work, so the lock is released synchronously and a completed
        // task is returned.
        fileLock.Dispose();
        return ValueTask.CompletedTask;
    }

    internal sealed record ReceiptManifestState(
        IReadOnlyList<string> PublishedManifests,
        IReadOnlyList<string> PendingUtcDays,
        string SourceReceiptPath,
        bool Reused);

    private sealed class ArchiveBlock
    {
        public required MassiveQuoteArchive.ArchiveManifest Manifest { get; set; }
        public DateTime CoverageStartUtc { get; set; }
        public DateTime CoverageEndUtc { get; set; }
    }

    private sealed class ArchivePlan
    {
        public int Version { get; set; } = 1;
        public string CohortFingerprint { get; set; } = Resources.Messages.DJ();
        public string SourceFingerprintId { get; set; } = Resources.Messages.DJ();
        public string[] Symbols { get; set; } = [];
        public MassiveMarketArchiveReceipt Source { get; set; } = new();
        public List<ArchiveBlock> Parts { get; set; } = [];
        public Dictionary<string, long> SelectedExpectedCounts { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? Selection { get; set; }
        /// <summary>
        /// Unlike Selection, this property is left out of the JSON when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? CertifiedSelection { get; set; }
        /// <summary>
        /// This property and QuoteProof are non-public, so System.Text.Json does not serialize them
        /// by default, and they exist only in memory.
        /// </summary>
        internal string? ReceiptSha256 { get; set; }
        internal MassiveDataService.ArchiveManifest? QuoteProof { get; set; }
    }

    private sealed class ArchiveQuote
    {
        public int Version { get; set; } = 1;
        public string CohortFingerprint { get; set; } = Resources.Messages.DJ();
        public string Generation { get; set; } = Resources.Messages.DJ();
        public string ManifestSha256 { get; set; } = Resources.Messages.DJ();
        public string? RetainedCurrentGeneration { get; set; }
        public string? RetainedCurrentSha256 { get; set; }
    }
}
