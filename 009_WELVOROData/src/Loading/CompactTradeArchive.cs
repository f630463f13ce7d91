/*
 * Lays out a compressed, column-based trade archive on disk as one folder per symbol and date,
 * reads and checks its JSON manifests, and turns manifest windows into UTC selection ranges.
 * FindProviderUnavailableTrades keeps the manifests that match a ticker and window, groups them by
 * selection fingerprint, and looks up unavailable ranges once per fingerprint. It clips each of
 * those ranges to the group's selection ranges and returns the pieces sorted together.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using WELVORO.Core.Models;
using App.Text;
using Messages = App.Text;

namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    public const string Schema = "massive-exact-columns-trades-v1";
    public const string EnvironmentName = "WELVORO_COMPACT_TRADE_ARCHIVE_ROOT";
    public const string Extension = ".json";

    // The archive's market folder and its equity partition: the two folders under Root's first one.
    public static string LogicalRoot => Messages.StringTable.GetCachedString584();

    public static string EquityPartition => Messages.StringTable.GetCachedString585();

    public static string Root(string dataFolder) =>
        Path.Combine(dataFolder, Messages.StringTable.Literal320(), Messages.StringTable.GetCachedString584(), Messages.StringTable.GetCachedString585());

    /// <summary>
    /// The symbol is checked by ValidatePathSegment before it becomes a folder name. It is then
    /// lower-cased, so "AAPL" and "aapl" share one folder, and the date is formatted with the
    /// invariant culture so folder names do not change with the machine's locale.
    /// </summary>
    public static string DirectoryFor(string root, string symbol, DateOnly sourceDate)
    {
        ValidatePathSegment(symbol);
        return Path.Combine(root, symbol.ToLowerInvariant(), sourceDate.ToString(Messages.StringTable.GetCachedString586(), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// This overload fixes the compression level at SmallestSize; callers that need a different
    /// trade-off pass a level to the other overload.
    /// </summary>
    public static Task AppendBlockAsync(
        string directory,
        Manifest manifest,
        string[] columns,
        IReadOnlyList<Row> rows,
        CancellationToken ct = default) =>
        AppendBlockAsync(directory, manifest, columns, rows, CompressionLevel.SmallestSize, ct);

    public static Manifest ReadManifest(ReadOnlySpan<byte> bytes)
    {
        // Deserialize yields null for a JSON null literal. That case becomes an
        // InvalidDataException, and ValidateManifest must pass before any manifest is returned.
        Manifest? manifest = JsonSerializer.Deserialize<Manifest>(bytes, JsonOptions);
        if (manifest == null)
            throw new InvalidDataException(Messages.StringTable.GetCachedString587());
        ValidateManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// Both range methods clip windows to start and end through EnumerateSelectionRanges. This one
    /// feeds it the flattened unverified windows, and the next one feeds it the active windows.
    /// </summary>
    public static IEnumerable<(DateTime FromUtc, DateTime ToUtc)> GetEffectiveSelectionRanges(
        Manifest manifest,
        DateTime start,
        DateTime end) =>
        EnumerateSelectionRanges(FlattenUnverifiedWindows(manifest), start, end);

    public static IEnumerable<(DateTime FromUtc, DateTime ToUtc)> GetCurrentSelectionRanges(
        Manifest manifest,
        DateTime start,
        DateTime end) =>
        EnumerateSelectionRanges(GetActiveWindows(manifest), start, end);

    public static IReadOnlyList<UnavailableTradeRange> FindProviderUnavailableTrades(
        string root,
        string ticker,
        IEnumerable<Manifest> manifests,
        DateTime start,
        DateTime end)
    {
        var query = new ProviderTradeQuery();
        query.symbol = root;
        query.selectionKey = ticker;
        // query.UnavailableRanges is passed as the lookup and is called once per fingerprint
        // group, with the group's key.
        return CollectUnavailableTrades(query.selectionKey, manifests, start, end, query.UnavailableRanges);
    }

    private static IReadOnlyList<UnavailableTradeRange> CollectUnavailableTrades(
        string ticker,
        IEnumerable<Manifest> manifests,
        DateTime start,
        DateTime end,
        Func<string, IReadOnlyList<UnavailableTradeRange>> unavailableFor)
    {
        var filter = new ManifestFilter();
        filter.symbol = ticker;
        filter.startUtc = start;
        filter.endUtc = end;
        var result = new List<UnavailableTradeRange>();

        // Fingerprints are grouped with ordinal comparison, so keys that differ only in letter
        // case form separate groups.
        var groups = manifests
            .Where(filter.MatchesManifest)
            .GroupBy(DelegateCache.Shared.SelectionFingerprintOf, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            (DateTime, DateTime)[] ranges = group.SelectMany(filter.SelectionRangesOf).ToArray();
            // When a group has no selection ranges inside the window, its lookup is skipped
            // entirely.
            if (ranges.Length == 0)
                continue;

            foreach (UnavailableTradeRange unavailable in unavailableFor(group.Key))
            {
                foreach ((DateTime rangeStart, DateTime rangeEnd) in ranges)
                {
                    // This keeps the intersection. For example, unavailable 10:00–12:00 and range
                    // 11:00–13:00 give 11:00–12:00, while ranges that only touch give an empty
                    // span that is dropped.
                    DateTime clippedStart = unavailable.StartUtc > rangeStart ? unavailable.StartUtc : rangeStart;
                    DateTime clippedEnd = unavailable.EndUtc < rangeEnd ? unavailable.EndUtc : rangeEnd;
                    if (clippedEnd > clippedStart)
                        result.Add(new UnavailableTradeRange(clippedStart, clippedEnd, unavailable.Reason));
                }
            }
        }

        // Sorting happens after all groups are merged, and OrderBy is stable, so equal keys keep
        // their group order.
        return result.OrderBy(DelegateCache.Shared.UnavailableStart).ToArray();
    }

    private static IReadOnlyList<UnavailableTradeRange> ReadProviderUnavailableLedger(
        string root,
        string ticker,
        string selectionFingerprint)
    {
        string path = GetProviderUnavailableLedgerPath(root, ticker);
        // A null path or a missing ledger file yields an empty list rather than an error.
        if (path == null || !File.Exists(path))
            return Array.Empty<UnavailableTradeRange>();
        return ParseUnavailableRanges(path, ticker, selectionFingerprint, File.ReadAllBytes(path));
    }
}
