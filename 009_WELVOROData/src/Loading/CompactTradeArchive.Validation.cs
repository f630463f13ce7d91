/*
 * Validates compact trade archive manifests and turns parsed trade records into ticks.
 * ValidateManifest checks a manifest's header fields, its selection windows and each block in
 * order. It carries the previous block's last timestamp and source ordinal forward so that blocks
 * form one ordered run. CreateTradeTick parses one record's fields, rejects sizes that cannot be
 * stored as whole scaled integers, applies the optional timestamp filter and builds a trade tick.
 * ToNs and Hash supply the nanosecond timestamps and lowercase hex digests that the manifest
 * checks compare against.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Loading;

/// <summary>
/// Versioned compact historical trade archives. Writers retain every source
/// record by treating identical timestamps as a multiset; replay consumers may
/// deduplicate the expanded stream with an explicit policy.
/// </summary>
public static partial class CompactTradeArchive
{
    private static Tick? CreateTradeTick(Symbol symbol, Dictionary<string, int> offsetsByName,
        string[] names, long tsNs, TickReplayTimestampFilter? timestampFilter)
    {
        // One index value is built here and passed by reference to every column parser below, so
        // each parser reads the same offsets and names.
        CertificateIndex index = default;
        index.OffsetsByName = offsetsByName;
        index.Names = names;
        var (price, size, conditions, correctionIndicator, invalid) =
            ParseRecordFields(symbol.Ticker, index.OffsetsByName, index.Names);
        if (invalid)
            throw new InvalidDataException(StringTable.GetCachedString621());
        var rules = MassiveTradeUpdateRules.Resolve(conditions, correctionIndicator);
        long sizeScale;
        // Whole sizes keep scale 1, and any fractional size is scaled by 1000000000. For example,
        // 2.5 becomes 2500000000. A size of 0.0000000001 scales to 0.1, which is still fractional,
        // so it fails the check below.
        if (decimal.Truncate(size) == size)
            sizeScale = 1;
        else
            sizeScale = 1000000000;
        var scaledSize = size * sizeScale;
        if (decimal.Truncate(scaledSize) != scaledSize)
        {
            // Dividing by 100 turns nanoseconds into .NET ticks, which are 100 ns each, so the
            // timestamp can be formatted for the error message.
            var timestamp = DateTime.UnixEpoch.AddTicks(tsNs / 100)
                .ToString(StringTable.GetCachedString612(), CultureInfo.InvariantCulture);
            throw new InvalidDataException(timestampFilter == null
                ? $"{StringTable.GetCachedString613()}{symbol.Ticker}{StringTable.GetCachedString614()}{tsNs}" +
                  $"{StringTable.GetCachedString615()}{timestamp}{StringTable.GetCachedString619()}" +
                  $"{StringTable.GetCachedString617()}{StringTable.GetCachedString620()}"
                : $"{StringTable.GetCachedString613()}{symbol.Ticker}{StringTable.GetCachedString614()}{tsNs}" +
                  $"{StringTable.GetCachedString615()}{timestamp}{StringTable.GetCachedString616()}" +
                  $"{StringTable.GetCachedString617()}{StringTable.GetCachedString618()}");
        }
        // The filter runs only after size validation, so a record with a bad size throws even when
        // the filter would have dropped it.
        if (timestampFilter != null && !timestampFilter.Includes(symbol, tsNs))
            return null;
        var utc = DateTime.UnixEpoch.AddTicks(tsNs / 100);
        // The last-sequence column falls back to a second column name when the first one yields
        // null.
        return MassiveTradeUpdateRules.WithIntradayPriceEligibility(Tick.Trade(symbol,
            utc, price, (long)scaledSize, default(DateTime?), 1, conditions, correctionIndicator,
            ParseColumnInt(StringTable.GetCachedString577(), ref index),
            GetColumnText(StringTable.Literal130(), ref index),
            ParseColumnLong(StringTable.GetCachedString578(), ref index) ??
                ParseColumnLong(StringTable.Literal194(), ref index),
            tsNs,
            ParseColumnLong(StringTable.GetCachedString579(), ref index),
            ParseColumnLong(StringTable.GetCachedString580(), ref index),
            rules.UpdatesHighLow, rules.UpdatesOpenClose, rules.UpdatesVolume, sizeScale));
    }

    /// <summary>
    /// Throws InvalidDataException at the first failed group of checks. Each group uses its own
    /// message.
    /// </summary>
    private static void ValidateManifest(Manifest manifest)
    {
        ValidatePathSegment(manifest.Symbol);
        if (manifest.Version != 1)
            throw new InvalidDataException(StringTable.GetCachedString624());
        // The window must be positive and at most 25 hours long. Records may not exceed source
        // records, and the block record counts must add up to Records.
        if (manifest.StorageSchema != StringTable.GetCachedString622()
            || manifest.Provider != StringTable.GetCachedString623()
            || !manifest.Complete
            || !Guid.TryParseExact(manifest.Generation, StringTable.Literal244(), out _)
            || manifest.StartUtc.Kind != DateTimeKind.Utc
            || manifest.EndUtc.Kind != DateTimeKind.Utc
            || (manifest.BlockGeneration != null
                && !Guid.TryParseExact(manifest.BlockGeneration, StringTable.Literal244(), out _))
            || manifest.EndUtc <= manifest.StartUtc
            || manifest.EndUtc - manifest.StartUtc > TimeSpan.FromHours(25)
            || manifest.SourceSha256.Length != 64
            || string.IsNullOrWhiteSpace(manifest.SourceObjectKey)
            || manifest.SourceRecords < manifest.Records
            || manifest.Records < 0
            || manifest.Blocks.Sum(block => (long)block.Records) != manifest.Records)
            throw new InvalidDataException(StringTable.GetCachedString624());
        // Administrative zero-size counts must lie between 0 and Records and must equal the block
        // total. A nonzero count requires the one accepted replay quality policy.
        if (manifest.AdministrativeZeroSizeRecords < 0
            || manifest.AdministrativeZeroSizeRecords > manifest.Records
            || manifest.AdministrativeZeroSizeRecords !=
                manifest.Blocks.Sum(block => (long)block.AdministrativeZeroSizeRecords)
            || (manifest.ReplayQualityPolicy != null
                && manifest.ReplayQualityPolicy != StringTable.GetCachedString617())
            || (manifest.AdministrativeZeroSizeRecords > 0
                && manifest.ReplayQualityPolicy != StringTable.GetCachedString617()))
            throw new InvalidDataException(StringTable.GetCachedString625());
        // Selection windows need a 64-character fingerprint, the length of a lowercase SHA-256 hex
        // string.
        if (manifest.SelectionWindows != null
            && manifest.SelectionFingerprint?.Length != 64)
            throw new InvalidDataException(StringTable.GetCachedString626());
        // Windows are compared after sorting by start. A window may end exactly where the next one
        // starts, because only an end greater than the next start is rejected.
        var orderedWindows = manifest.SelectionWindows?
            .OrderBy(window => window.StartUtc).ToArray();
        if (orderedWindows != null && orderedWindows.Zip(orderedWindows.Skip(1))
                .Any(pair => ToNs(pair.First.EndUtc) > ToNs(pair.Second.StartUtc)))
            throw new InvalidDataException(StringTable.GetCachedString627());
        // Any unverified windows require SelectionWindows to be present. They must also pass both
        // overlap helper checks.
        var unverifiedWindows = manifest.UnverifiedSelectionWindows;
        if (unverifiedWindows != null && unverifiedWindows.Count > 0
            && (manifest.SelectionWindows == null
                || unverifiedWindows.Any(window => !HasOverlappingWindow(manifest, window))
                || HasOverlappingWindows(unverifiedWindows)))
            throw new InvalidDataException(StringTable.GetCachedString628());

        // The first block may not begin before StartUtc. Later blocks may begin at the previous
        // block's last timestamp, because equal timestamps are kept as a multiset.
        var previousLastNs = ToNs(manifest.StartUtc);
        // Starting at -1 allows the first block's source ordinal to be 0. After that, ordinals
        // must strictly increase from block to block.
        var previousSourceOrdinal = -1L;
        var generation = manifest.BlockGeneration ?? manifest.Generation;
        for (var index = 0; index < manifest.Blocks.Count; index++)
        {
            var block = manifest.Blocks[index];
            // Each block path must match its generation and position, so blocks cannot be
            // reordered, renamed or skipped.
            var expectedPath = $"{generation}{StringTable.Literal241()}" +
                $"{index.ToString(StringTable.GetCachedString629())}{StringTable.GetCachedString630()}";
            // Records must be between 1 and 50000, and BodyBytes between 16 and 134217728. LastNs
            // must fall strictly before EndUtc.
            if (block.Path != expectedPath
                || block.Records < 1 || block.Records > 50000
                || block.BodyBytes < 16 || block.BodyBytes > 134217728
                || block.FirstNs < previousLastNs
                || block.LastNs < block.FirstNs
                || block.LastNs >= ToNs(manifest.EndUtc)
                || block.FirstSourceOrdinal <= previousSourceOrdinal
                || block.LastSourceOrdinal < block.FirstSourceOrdinal
                || block.LastSourceOrdinal >= manifest.SourceRecords
                || block.AdministrativeZeroSizeRecords < 0
                || block.AdministrativeZeroSizeRecords > block.Records
                || block.Sha256.Length != 64
                || block.Bytes <= 0 || block.Bytes > 134217728)
                throw new InvalidDataException(StringTable.GetCachedString631());
            previousLastNs = block.LastNs;
            previousSourceOrdinal = block.LastSourceOrdinal;
        }
    }

    /// <summary>
    /// A segment is accepted only if it is non-blank, has no invalid file-name characters or
    /// slashes, and differs from two reserved literals. Anything else throws.
    /// </summary>
    private static void ValidatePathSegment(string segment)
    {
        var isBlank = string.IsNullOrWhiteSpace(segment);
        if (!isBlank && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !segment.Contains('\\') && !segment.Contains('/') &&
            segment != StringTable.Literal84() && segment != StringTable.Literal330())
            return;
        throw new InvalidDataException(StringTable.GetCachedString632());
    }
    /// <summary>
    /// The value is converted to UTC before the epoch is subtracted. One second after the epoch
    /// gives 10000000 ticks times 100, which is 1000000000 ns. The checked multiplication throws
    /// OverflowException instead of wrapping.
    /// </summary>
    public static long ToNs(DateTime utc) => checked(
        (utc.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) * 100);
    /// <summary>
    /// The result is always 64 lowercase hex characters, the length the manifest checks expect.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Blocks the calling thread until the asynchronous read completes.
    /// </summary>
    public static CurrentSelection ReadCurrentPartitions(string pointerPath) =>
        ReadCurrentPartitionsAsync(pointerPath).GetAwaiter().GetResult();
    /// <summary>
    /// Reads the pointer file and resolves the current selection it names.
    /// </summary>
    public static Task<CurrentSelection> ReadCurrentPartitionsAsync(string pointerPath,
        CancellationToken ct = default) => LoadCurrentSelectionAsync(pointerPath, ct);
}
