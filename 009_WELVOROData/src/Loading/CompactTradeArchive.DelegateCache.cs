namespace WELVORO.Data.Loading;

public static partial class CompactTradeArchive
{
    /// <summary>Shared selectors passed to the LINQ queries over manifests, windows and partitions.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Shared = new();

        public string SelectionFingerprintOf(Manifest manifest) => manifest.SelectionFingerprint ?? string.Empty;
        public DateTime UnavailableStart(UnavailableTradeRange range) => range.StartUtc;
        public IEnumerable<SelectionWindow> PartitionWindowsOf(CurrentPartition partition) => GetActiveWindows(partition.Manifest);
        public DateTime WindowStartOfB(SelectionWindow window) => window.StartUtc;
        public DateTime WindowStartOfI(SelectionWindow window) => window.StartUtc;
        public DateTime SegmentEarliestStart(PartitionEntry entry) => entry.Windows.Min(window => window.StartUtc);
    }

    /// <summary>Looks up a selection's provider outages in the ledger beside the archive root.</summary>
    private sealed class ProviderTradeQuery
    {
        public string symbol = string.Empty;
        public string selectionKey = string.Empty;

        public IReadOnlyList<UnavailableTradeRange> UnavailableRanges(string selectionFingerprint) =>
            ReadProviderUnavailableLedger(symbol, selectionFingerprint, selectionKey);
    }

    /// <summary>Manifests of one ticker that overlap a window, and their selected ranges inside it.</summary>
    private sealed class ManifestFilter
    {
        public string symbol = string.Empty;
        public DateTime startUtc;
        public DateTime endUtc;

        public bool MatchesManifest(Manifest manifest) =>
            string.Equals(manifest.Symbol, symbol, StringComparison.OrdinalIgnoreCase) && manifest.Overlaps(startUtc, endUtc);

        public IEnumerable<(DateTime, DateTime)> SelectionRangesOf(Manifest manifest) =>
            GetCurrentSelectionRanges(manifest, startUtc, endUtc);
    }

    /// <summary>The merged windows of a pointer rewrite; older windows keep only what they leave uncovered.</summary>
    private sealed class ArchiveLoadState
    {
        public List<SelectionWindow> windows = [];

        public IEnumerable<SelectionWindow> SplitWindows(SelectionWindow window) => EnumerateWindowChain(window, windows);
    }

    private sealed partial class SameSecurityCoveringFilter
    {
        public SelectionWindow coveringWindow = null!;
    }

    /// <summary>Clips each window to [start, end) and yields the non-empty parts in window order.</summary>
    private static IEnumerable<(DateTime Start, DateTime End)> EnumerateSelectionRanges(
        IEnumerable<SelectionWindow> windows, DateTime start, DateTime end)
    {
        foreach (var window in windows)
        {
            var from = window.StartUtc > start ? window.StartUtc : start;
            var to = window.EndUtc < end ? window.EndUtc : end;
            if (to > from)
                yield return (from, to);
        }
    }

    private static SelectionStatistics PartitionStatisticsOf(CurrentPartition partition) =>
        GetSelectionStatistics(Path.GetDirectoryName(partition.Path)!, partition.Manifest);

    private static SelectionStatistics CombineStats(SelectionStatistics total, SelectionStatistics next) => total.Combine(next);

    /// <summary>True when every row of the block lies in [fromNs, toNs).</summary>
    private static bool BlockWithinRange(Block block, long fromNs, long toNs) => block.FirstNs >= fromNs && block.LastNs < toNs;

    /// <summary>True when some row of the block may lie in [fromNs, toNs).</summary>
    private static bool ContainsOrTouches(Block block, long fromNs, long toNs) => block.FirstNs < toNs && block.LastNs >= fromNs;
}
