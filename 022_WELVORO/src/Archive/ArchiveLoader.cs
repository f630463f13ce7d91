/*
 * Prepares an archive transaction for one source date and symbol set. Its folders sit under a
 * normalized data root and are keyed by hashes of the cohort and source fingerprints. The
 * constructor starts every symbol's selected count at zero. It creates one empty block for each
 * symbol and each UTC calendar day that the source day range touches, and turns any selection
 * windows into nanosecond bounds for fast membership checks. A non-null resume state marks the
 * work as already done and supplies the retained receipt, proof and counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using WELVORO.Massive;
using WELVORO.Massive.Models;

namespace Archive;

/// <summary>
/// Active-owner archive transaction for one source date.
/// </summary>
internal sealed partial class ArchiveLoader : IAsyncDisposable
{
    private readonly string dataRoot;
    private readonly string cohortRoot;
    private readonly string cohortFolder;
    private readonly string sourceFolder;
    private readonly string sourceFingerprint;
    private readonly string[] symbols;
    private readonly DateTime sourceDate;
    private readonly long firstCoverageTicks;
    private readonly long lastCoverageTicks;
    private readonly CrossProcessFileLock fileLock;
    private readonly CompressionLevel compressionLevel;
    private readonly Action<string>? requireSpace;
    private readonly Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? selectionWindows;
    private readonly Dictionary<string, (long Start, long End)[]>? selectionBounds;
    private ArchiveBlock? currentBlock;
    private long blockCount;
    private bool isComplete;
    private ArchivePlan? resumeState;
    private string? pendingBlockKey;
    private const string CoverageSuffix = ":coverage:";
    private readonly string cohortFingerprint;
    private readonly Dictionary<string, long> selectedCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> writtenCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Symbol, DateTime Day), ArchiveBlock> retainedBlocks = new();
    private readonly List<MassiveQuoteTick> pendingTicks = new(50000);
    private long lastWrittenIndex = -1;

    /// <summary>
    /// True only when a resume state was loaded; the Retained properties below return null
    /// otherwise.
    /// </summary>
    public bool IsAlreadyComplete => resumeState != null;

    public MassiveMarketArchiveReceipt? RetainedSourceReceipt => resumeState?.Source;

    internal MassiveDataService.ArchiveManifest? RetainedNewestFirstProof => resumeState?.QuoteProof;

    public IReadOnlyDictionary<string, long>? RetainedSelectedCounts => resumeState?.SelectedExpectedCounts;

    /// <summary>
    /// Uses the resumed fingerprint when one exists and otherwise the fingerprint given to the
    /// constructor.
    /// </summary>
    public string SourceFingerprintId => resumeState?.SourceFingerprintId ?? sourceFingerprint;

    private string CohortFingerprint => cohortFingerprint;

    private ArchiveLoader(string dataFolder, string cohortFingerprint, string sourceFingerprint,
        DateTime sourceDate, string[] symbols, CrossProcessFileLock lease,
        Dictionary<string, List<MassiveQuoteArchive.SelectionWindow>>? selection, CompressionLevel compressionLevel,
        Action<string>? requireSpace)
    {
        // Makes the root absolute so every combined path below does not depend on the working
        // directory.
        dataRoot = Path.GetFullPath(dataFolder);
        cohortRoot = Path.Combine(dataRoot, Resources.Messages.bG(), Resources.Messages.bg(), Resources.Messages.dk());
        // The cohort fingerprint is hashed as UTF-8 to SHA-256 hex, so any text becomes a
        // fixed-length folder name.
        cohortFolder = Path.Combine(cohortRoot, Resources.Messages.fe(), HashText(cohortFingerprint));
        sourceFolder = Path.Combine(cohortFolder, sourceDate.ToString(Resources.Messages.fF(), CultureInfo.InvariantCulture), FileNameToken(sourceFingerprint));
        this.sourceFingerprint = sourceFingerprint;
        this.cohortFingerprint = cohortFingerprint;
        this.sourceDate = sourceDate;
        this.symbols = symbols;
        fileLock = lease;
        selectionWindows = selection;
        // Each symbol's windows become (start, end) Unix-nanosecond pairs in their original order,
        // looked up with ordinal key comparison.
        selectionBounds = selection?.ToDictionary(x => x.Key, x => x.Value.Select(y => (MassiveQuoteArchive.ToUnixNanoseconds(y.StartUtc), MassiveQuoteArchive.ToUnixNanoseconds(y.EndUtc))).ToArray(), StringComparer.Ordinal);
        this.compressionLevel = compressionLevel;
        this.requireSpace = requireSpace;
        var day = MassiveDataService.GetDayRange(sourceDate, Resources.Messages.bI());
        firstCoverageTicks = MassiveQuoteArchive.ToUnixNanoseconds(day.Item1); lastCoverageTicks = MassiveQuoteArchive.ToUnixNanoseconds(day.Item2);
        foreach (var ticker in symbols)
        {
            // A duplicate symbol resets the same entry and reuses the same block keys.
            selectedCounts[ticker] = 0;
            // Steps day by day from midnight of the range start while before the range end,
            // clipping each block to the range. Example: a range from 04:00 to 04:00 the next day
            // gives two blocks, 04:00 to midnight and midnight to 04:00.
            for (var cursor = day.Item1.Date; cursor < day.Item2; cursor = cursor.AddDays(1))
            {
                var manifest = MassiveQuoteArchive.CreateDescriptor(ticker, cursor, MassiveQuoteStorageMode.ExecutionCore);
                retainedBlocks[(ticker, cursor)] = new ArchiveBlock
                {
                    Manifest = manifest,
                    CoverageStartUtc = cursor > day.Item1 ? cursor : day.Item1,
                    CoverageEndUtc = cursor.AddDays(1) < day.Item2 ? cursor.AddDays(1) : day.Item2
                };
            }
        }
    }

    /// <summary>
    /// Converts the date to UTC midnight, uses the smallest-size compression, and passes no lease,
    /// space check or extra options.
    /// </summary>
    public static Task<ArchiveLoader> OpenAsync(string dataFolder, string admittedUniverseId, string promotionManifestSha256, DateOnly sourceDate, IReadOnlyCollection<string> symbols,
        CancellationToken cancellationToken = default, IReadOnlyDictionary<string, IReadOnlyList<MassiveQuoteArchive.SelectionWindow>>? selectionWindows = null) =>
        OpenAsync(dataFolder, admittedUniverseId, promotionManifestSha256, sourceDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), symbols, cancellationToken, selectionWindows,
            CompressionLevel.SmallestSize, null, null, null);

    private static string HashText(string w) => MassiveQuoteArchive.ComputeSha256Hex(Encoding.UTF8.GetBytes(w));

    /// <summary>
    /// Appends a fixed suffix to the hash so the same input always gives the same file name.
    /// </summary>
    private static string FileNameToken(string w) => HashText(w) + Resources.Messages.Br();

    /// <summary>
    /// Windows are half-open [start, end) and all of them are scanned, so order does not matter.
    /// Example: with (10,20) and (30,40), a timestamp of 20 gives false and 35 gives true.
    /// </summary>
    private static bool IsInWindows((long Start, long End)[] windows, long timestamp)
    {
        foreach (var (start, end) in windows)
        {
            if (timestamp < start) continue;
            if (timestamp < end) return true;
        }
        return false;
    }

    /// <summary>
    /// A plan without a certified selection passes. If one is present, the plan also needs a
    /// Selection, one certified entry per symbol, and windows per symbol where no window starts
    /// before the previous one ends (touching is allowed). Anything else throws
    /// InvalidDataException.
    /// </summary>
    private static void ValidateSelection(ArchivePlan plan)
    {
        var windows = plan.CertifiedSelection;
        if (windows == null) return;
        if (plan.Selection == null || windows.Count != plan.Symbols.Length
            || plan.Symbols.Any(symbol => !windows.TryGetValue(symbol, out var certified) || certified.Zip(certified.Skip(1)).Any(pair => pair.Second.StartUtc < pair.First.EndUtc)))
            throw new InvalidDataException(Resources.Messages.ff());
    }

    /// <summary>
    /// Manifests match only when their block hashes are equal in order and their Sources serialize
    /// to identical JSON under the shared options.
    /// </summary>
    private static bool SourcesMatch(MassiveQuoteArchive.ArchiveManifest left, MassiveQuoteArchive.ArchiveManifest right) =>
        left.Blocks.Select(block => block.Sha256).SequenceEqual(right.Blocks.Select(block => block.Sha256))
        && JsonSerializer.Serialize(left.Sources, Options) == JsonSerializer.Serialize(right.Sources, Options);

    /// <summary>
    /// The key is hashed, so any key gives a fixed-length, filesystem-usable name in the given
    /// directory.
    /// </summary>
    private static string BuildManifestPath(string directory, string key) =>
        Path.Combine(directory, Resources.Messages.fG() + HashText(key) + Resources.Messages.Br());
}
