/*
 * Supplies the service's small per-element helpers: one shared DelegateCache instance whose
 * methods each test, project or build a single value, such as a time window, a JSON property, a
 * query parameter, a manifest entry or a ticker. Most of these methods are stateless. The other
 * classes carry a lookup or a range that an instance method reads. DownloadErrorFilter pairs a
 * symbol lookup with a download's error map. TradeDateCoverageLoader reads one file's trades and,
 * through TradeRangeFilter, appends only in-range ticks to the shared per-symbol map in
 * CoverageContext, so all their public fields must be assigned before their methods run.
 */
using System.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using WELVORO.Data.Loading;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;
namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// The class holds no other field, so each method's result depends only on its arguments,
        /// MountedNames and the Resources.Messages values it reads.
        /// </summary>
        public static readonly DelegateCache Instance = new();

        /// <summary>
        /// True only when QuoteAvailability equals the text from Resources.Messages.Dj(); string ==
        /// compares ordinally and is case-sensitive.
        /// </summary>
        internal bool HasMatchingAvailability(MassiveArchiveSecurityWindow window)
        {
            return window.QuoteAvailability == Resources.Messages.Dj();
        }
        /// <summary>
        /// Picks an interval only when its Dataset exactly equals the text from
        /// Resources.Messages.bI().
        /// </summary>
        internal bool MatchesDataset(MassiveProviderUnavailableInterval interval)
        {
            return interval.Dataset == Resources.Messages.bI();
        }
        internal (DateTime FromUtc, DateTime ToUtc) ToUtcRange(MassiveArchiveSecurityWindow window)
        {
            return (window.FromUtc, window.ToUtc);
        }
        /// <summary>
        /// Rejects zero-length and reversed ranges: From 09:30 with To 09:30 gives false, because
        /// To must be strictly later.
        /// </summary>
        internal bool IsNonEmptyRange((DateTime FromUtc, DateTime ToUtc) x)
        {
            return x.ToUtc > x.FromUtc;
        }
        internal DateTime GetRangeStart((DateTime FromUtc, DateTime ToUtc) x)
        {
            return x.FromUtc;
        }
        /// <summary>
        /// Keeps a property only when its name is absent from MountedNames, using whatever
        /// comparison that collection applies.
        /// </summary>
        internal bool IsNotExcludedProperty(JsonProperty property)
        {
            return !MassiveDataService.MountedNames.Contains(property.Name);
        }
        internal string GetPropertyName(JsonProperty property)
        {
            return property.Name;
        }
        /// <summary>
        /// Clone returns an element that stays readable after its source JsonDocument is disposed.
        /// </summary>
        internal JsonElement CloneValue(JsonProperty property)
        {
            return property.Value.Clone();
        }
        /// <summary>
        /// Takes the text before the first literal '=' (the whole parameter if there is none),
        /// unescapes it, and returns false when it equals Resources.Messages.Gv() ignoring case.
        /// Because the split happens before unescaping, an encoded %3D in the name stays part of
        /// the name.
        /// </summary>
        internal bool IsNotApiKeyParam(string parameter)
        {
            return !Uri.UnescapeDataString(parameter.Split('=')[0]).Equals(Resources.Messages.Gv(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Upper-casing with the invariant culture keeps the result independent of the current
        /// culture, for example the Turkish dotted i.
        /// </summary>
        internal string NormalizeSymbol(string symbol)
        {
            return TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ()).ToUpperInvariant();
        }
        /// <summary>
        /// Flags a neighbouring pair whenever the left end differs from the right start, so a gap
        /// (end before start) and an overlap (end after start) both give true, and exact abutment
        /// gives false.
        /// </summary>
        internal bool HasGapOrOverlap((ArchiveEntry Left, ArchiveEntry Right) x)
        {
            return x.Left.EndUtc != x.Right.StartUtc;
        }
        internal string PassThroughKey(string key)
        {
            return key;
        }
        /// <summary>
        /// The key and the record count are read separately, so one can serve as a key selector and
        /// the other as a value selector.
        /// </summary>
        internal string CountKey(KeyValuePair<string, MassiveQuoteArchive.ArchiveManifest> entry)
        {
            return entry.Key;
        }
        internal long ManifestRecordCount(KeyValuePair<string, MassiveQuoteArchive.ArchiveManifest> entry)
        {
            return entry.Value.Records;
        }
        internal (string Kind, int Count) PairWithCount(string kind, int count)
        {
            return (kind, count);
        }
        /// <summary>
        /// A kind equal to Resources.Messages.Bw() is always rejected, and any other kind passes
        /// only if MountedNames lacks it.
        /// </summary>
        internal bool IsUnmountedKind((string Kind, int Count) x)
        {
            if (x.Kind != Resources.Messages.Bw())
            {
                return !MassiveDataService.MountedNames.Contains(x.Kind);
            }
            return false;
        }
        internal string GetPairKey((string Kind, int Count) x)
        {
            return x.Kind;
        }
        /// <summary>
        /// Ignores the key and returns a fresh CacheValue on every call.
        /// </summary>
        internal CacheValue CreateCacheValue(CacheKey key)
        {
            return new CacheValue();
        }
        internal DateTime GetWindowStart(CompactTradeArchive.SelectionWindow window)
        {
            return window.StartUtc;
        }
        internal DateTime GetWindowEnd(CompactTradeArchive.SelectionWindow window)
        {
            return window.EndUtc;
        }
        /// <summary>
        /// The window is invalid if either bound is not DateTimeKind.Utc (Local and Unspecified
        /// both fail), or if End is not strictly after Start. Only when the times pass does a null,
        /// empty or whitespace SecurityIdentity decide the result.
        /// </summary>
        internal bool IsInvalidWindow(CompactTradeArchive.SelectionWindow window)
        {
            if (window.StartUtc.Kind != DateTimeKind.Utc || window.EndUtc.Kind != DateTimeKind.Utc || window.EndUtc <= window.StartUtc)
            {
                return true;
            }
            return string.IsNullOrWhiteSpace(window.SecurityIdentity);
        }
        /// <summary>
        /// Compares only Left's end with Right's start, so the result means overlap only when Left
        /// starts no later than Right. An end equal to the next start counts as touching, not
        /// overlapping.
        /// </summary>
        internal bool WindowsOverlap((CompactTradeArchive.SelectionWindow Left, CompactTradeArchive.SelectionWindow Right) pair)
        {
            return pair.Left.EndUtc > pair.Right.StartUtc;
        }
        internal long GetBlockBytes(CompactTradeArchive.Block block)
        {
            return block.Bytes;
        }
        /// <summary>
        /// Splits at the first '=' only: "a=b=c" gives ["a", "b=c"], and "a" gives a single
        /// element.
        /// </summary>
        internal string[] SplitKeyValue(string parameter)
        {
            return parameter.Split('=', 2);
        }
        internal bool IsNotApiKeyPair(string[] parts)
        {
            return !Uri.UnescapeDataString(parts[0]).Equals(Resources.Messages.Gv(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A parameter without '=' gets Resources.Messages.DJ() as its value instead of failing on
        /// parts[1].
        /// </summary>
        internal (string Key, string Value) ToUnescapedPair(string[] parts)
        {
            return (Uri.UnescapeDataString(parts[0]), parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : Resources.Messages.DJ());
        }
        internal string QueryKey((string Key, string Value) pair)
        {
            return pair.Key;
        }
        internal string QueryValue((string Key, string Value) pair)
        {
            return pair.Value;
        }
        /// <summary>
        /// Key and value are escaped separately before being joined with Resources.Messages.KJ(),
        /// so a '&amp;' or '=' inside either one cannot split the pair.
        /// </summary>
        internal string EscapedQueryPair((string Key, string Value) pair)
        {
            return Uri.EscapeDataString(pair.Key) + Resources.Messages.KJ() + Uri.EscapeDataString(pair.Value);
        }
        internal bool IsNumberElement(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Number;
        }
        internal string GetSymbol(MassiveArchiveSecurityWindow window)
        {
            return window.Symbol;
        }
        internal string GetGroupKey(IGrouping<string, MassiveArchiveSecurityWindow> group)
        {
            return group.Key;
        }
        internal DateTime ScopeStart((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.StartUtc;
        }
        internal DateTime ScopeEnd((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.EndUtc;
        }
        internal string ScopeIdentity((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.SecurityIdentity;
        }
        internal ArchiveSlice ToArchiveSlice((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return new ArchiveSlice(scope.StartUtc, scope.EndUtc, scope.SecurityIdentity);
        }
        /// <summary>
        /// Two or more slices give true; zero or one give false.
        /// </summary>
        internal bool HasMultipleCoverages(ArchiveSlice[] slices)
        {
            return slices.Length > 1;
        }
        internal bool HasCoverageRows(ArchiveSlice slice)
        {
            return slice.HasRows;
        }
        internal string PassThroughText(string text)
        {
            return text;
        }
        /// <summary>
        /// The symbol argument is unused, and each call yields a new empty list, so no two keys
        /// share one list.
        /// </summary>
        internal List<MassiveQuoteArchive.SelectionWindow> CreateQuoteWindowList(string symbol)
        {
            return new List<MassiveQuoteArchive.SelectionWindow>();
        }
        internal string PassThroughSymbol(string symbol)
        {
            return symbol;
        }
        internal List<CompactTradeArchive.SelectionWindow> CreateTradeWindowList(string symbol)
        {
            return new List<CompactTradeArchive.SelectionWindow>();
        }
        internal string PassThroughLabel(string label)
        {
            return label;
        }
        internal List<CompactTradeArchive.SelectionWindow> CreateEmptyTradeWindows(string symbol)
        {
            return new List<CompactTradeArchive.SelectionWindow>();
        }
        internal string CountKey(KeyValuePair<string, ArchiveSlice[]> entry)
        {
            return entry.Key;
        }
        internal bool IsPopulated(ArchiveSlice slice)
        {
            return slice.HasRows;
        }
        internal string GetTickerCode(MassiveHistoricalTicker ticker)
        {
            return ticker.Ticker;
        }
        internal string GetShareClassFigi(MassiveHistoricalTicker ticker)
        {
            return ticker.ShareClassFigi;
        }
        internal string GetCompositeFigi(MassiveHistoricalTicker ticker)
        {
            return ticker.CompositeFigi;
        }
        internal string GetCik(MassiveHistoricalTicker ticker)
        {
            return ticker.Cik;
        }
        internal bool IsActiveTicker(MassiveHistoricalTicker ticker)
        {
            return ticker.Active;
        }
        internal string GetTickerText(MassiveHistoricalTicker ticker)
        {
            return ticker.Ticker;
        }
        internal bool HasActiveStatus(MassiveHistoricalTicker ticker)
        {
            return ticker.Active;
        }
        internal bool IsInactiveTicker(MassiveHistoricalTicker ticker)
        {
            return !ticker.Active;
        }
        /// <summary>
        /// Count() walks the group, and the result is true when more than one ticker shares the
        /// group key.
        /// </summary>
        internal bool DividendGroupHasDuplicates(IGrouping<string, MassiveHistoricalTicker> group)
        {
            return group.Count() > 1;
        }
    }
    /// <summary>
    /// Both fields must be assigned before IsSuccessfulSymbol runs.
    /// </summary>
    private sealed class DownloadErrorFilter
    {
        public Dictionary<string, string> SymbolLookup;
        public MassiveDownloadResult DownloadResult;
        /// <summary>
        /// A symbol passes only if it is a key in SymbolLookup and has no entry in
        /// DownloadResult.Errors, so an unknown symbol fails even without an error.
        /// </summary>
        internal bool IsSuccessfulSymbol(string symbol)
        {
            if (SymbolLookup.ContainsKey(symbol))
            {
                return !DownloadResult.Errors.ContainsKey(symbol);
            }
            return false;
        }
    }
    /// <summary>
    /// Shared across loaders: the cancellation token, each symbol's coverage range, and the
    /// per-symbol tick lists that loaders append to.
    /// </summary>
    private sealed class CoverageContext
    {
        public CancellationToken CancelToken;
        public IReadOnlyDictionary<string, MarketDataCoverageRange> CoverageRanges;
        public Dictionary<string, List<MassiveTradeTick>> TradesBySymbol;
    }
    private sealed class TradeDateCoverageLoader
    {
        public DateTime TradeDate;
        public (DateTime FromUtc, DateTime ToUtc) CoverageBounds;
        public HashSet<string> PendingSymbols;
        public CoverageContext Context;
        /// <summary>
        /// Start bound inclusive, end bound exclusive. With bounds 10:00–11:00, a range of
        /// 09:00–10:00 is kept (10:00 &gt;= 10:00), but 11:00–12:00 is dropped (11:00 is not before
        /// 11:00).
        /// </summary>
        internal bool IsCoverageInBounds(KeyValuePair<string, MarketDataCoverageRange> entry)
        {
            if (entry.Value.FromUtc < CoverageBounds.ToUtc)
            {
                return entry.Value.ToUtc >= CoverageBounds.FromUtc;
            }
            return false;
        }
        /// <summary>
        /// Loads ticks for the still-pending symbols on TradeDate, then removes each returned
        /// symbol from PendingSymbols, so later calls skip it. Every returned symbol must already
        /// be a key in CoverageRanges and TradesBySymbol, or the indexers throw
        /// KeyNotFoundException.
        /// </summary>
        internal async Task LoadTradesAsync(string path)
        {
            Dictionary<string, List<MassiveTradeTick>> tradesBySymbol = await GetTradeTicksBySymbolAsync(path, PendingSymbols, TradeDate, Context.CancelToken).ConfigureAwait(false);
            foreach (var (symbol, trades) in tradesBySymbol)
            {
                // Each symbol gets its own filter, holding that symbol's coverage range for the
                // Where below.
                var filter = new TradeRangeFilter();
                filter.Range = Context.CoverageRanges[symbol];
                PendingSymbols.Remove(symbol);
                Context.TradesBySymbol[symbol].AddRange(trades.Where(filter.IsWithinRange));
            }
        }
    }
    private sealed class TradeRangeFilter
    {
        public MarketDataCoverageRange Range;
        /// <summary>
        /// Both ends are inclusive: a tick stamped exactly at FromUtc or at ToUtc is kept.
        /// </summary>
        internal bool IsWithinRange(MassiveTradeTick tick)
        {
            if (tick.TimestampUtc >= Range.FromUtc)
            {
                return tick.TimestampUtc <= Range.ToUtc;
            }
            return false;
        }
    }
    private sealed partial class TradeTickDownloadContext
    {
        /// <summary>
        /// All fields start at their defaults, so the context must be filled before any download
        /// step reads it.
        /// </summary>
        public MassiveDownloadRequest Request;
        public MassiveDataService Service;
        public CancellationToken CancelToken;
        public List<string> Symbols;
        public Action<MassiveDownloadProgressEvent> ProgressCallback;
        public Dictionary<string, string> Metadata;
        public long ProcessedCount;
        /// <summary>
        /// A FIFO of batches, each holding its day, its download windows and the task that yields
        /// that day's ticks by symbol, so results are taken in submission order.
        /// </summary>
        public Queue<(DateTime Day, List<DownloadItem> Windows, Task<Dictionary<string, List<MassiveTradeTick>>> Task)> PendingBatches;
        public int BatchIndex;
        public int State;
        /// <summary>
        /// The context neither creates nor disposes this semaphore; whoever assigns it owns it.
        /// </summary>
        public SemaphoreSlim Throttle;
    }
}
