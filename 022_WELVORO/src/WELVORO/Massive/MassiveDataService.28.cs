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
        public static readonly DelegateCache Instance = new();

        internal bool HasMatchingAvailability(MassiveArchiveSecurityWindow ca)
        {
            return ca.QuoteAvailability == Resources.Messages.Dj();
        }
        internal bool MatchesDataset(MassiveProviderUnavailableInterval ca)
        {
            return ca.Dataset == Resources.Messages.bI();
        }
        internal (DateTime FromUtc, DateTime ToUtc) ToUtcRange(MassiveArchiveSecurityWindow ca)
        {
            return (ca.FromUtc, ca.ToUtc);
        }
        /// <summary>
        /// Only ranges of positive length pass; a range with equal ends is dropped.
        /// </summary>
        internal bool GetPairKey((DateTime FromUtc, DateTime ToUtc) x)
        {
            return x.ToUtc > x.FromUtc;
        }
        internal DateTime GetRangeStart((DateTime FromUtc, DateTime ToUtc) x)
        {
            return x.FromUtc;
        }
        internal bool IsNotExcludedProperty(JsonProperty ca)
        {
            return !MassiveDataService.MountedNames.Contains(ca.Name);
        }
        internal string GetPropertyName(JsonProperty ca)
        {
            return ca.Name;
        }
        /// <summary>
        /// Clone gives an element that stays valid after its JsonDocument is disposed.
        /// </summary>
        internal JsonElement CloneValue(JsonProperty ca)
        {
            return ca.Value.Clone();
        }
        /// <summary>
        /// Only the part before the first '=' is unescaped and compared, ignoring case, so
        /// percent-encoded or differently cased spellings of that name are also filtered.
        /// </summary>
        internal bool IsNotApiKeyParam(string ca)
        {
            return !Uri.UnescapeDataString(ca.Split('=')[0]).Equals(Resources.Messages.Gv(), StringComparison.OrdinalIgnoreCase);
        }
        internal string NormalizeSymbol(string ca)
        {
            // ToUpperInvariant keeps normalized symbols the same under every culture.
            return TradingVenueSymbolResolver.NormalizeMassiveSymbol(ca, Resources.Messages.DJ()).ToUpperInvariant();
        }
        /// <summary>
        /// True for any gap or overlap, meaning any case where Left.EndUtc differs from
        /// Right.StartUtc.
        /// </summary>
        internal bool DateFlag((ArchiveEntry Left, ArchiveEntry Right) x)
        {
            return x.Left.EndUtc != x.Right.StartUtc;
        }
        internal string PassThroughKey(string ca)
        {
            return ca;
        }
        internal string CountKey(KeyValuePair<string, MassiveQuoteArchive.ArchiveManifest> ca)
        {
            return ca.Key;
        }
        internal long BuildQuoteSelections(KeyValuePair<string, MassiveQuoteArchive.ArchiveManifest> ca)
        {
            return ca.Value.Records;
        }
        internal (string Kind, int Count) PairWithCount(string ca, int cb)
        {
            return (ca, cb);
        }
        internal bool CreateSymbolCoverage((string Kind, int Count) x)
        {
            // One kind is always excluded, and so is any name in MountedNames.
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
        internal CacheValue CreateResultBatch(CacheKey ca)
        {
            return new CacheValue();
        }
        internal DateTime GetWindowStart(CompactTradeArchive.SelectionWindow ca)
        {
            return ca.StartUtc;
        }
        internal DateTime GetWindowEnd(CompactTradeArchive.SelectionWindow ca)
        {
            return ca.EndUtc;
        }
        internal bool HasNoSecurityIdentity(CompactTradeArchive.SelectionWindow ca)
        {
            // Windows are rejected if either end is not DateTimeKind.Utc, even for the same
            // instant, if they are empty or inverted, or if SecurityIdentity is blank.
            if (ca.StartUtc.Kind != DateTimeKind.Utc || ca.EndUtc.Kind != DateTimeKind.Utc || ca.EndUtc <= ca.StartUtc)
            {
                return true;
            }
            return string.IsNullOrWhiteSpace(ca.SecurityIdentity);
        }
        /// <summary>
        /// True only when the windows truly overlap; a window ending exactly where the next starts
        /// is not flagged.
        /// </summary>
        internal bool DateFlag((CompactTradeArchive.SelectionWindow Left, CompactTradeArchive.SelectionWindow Right) pair)
        {
            return pair.Left.EndUtc > pair.Right.StartUtc;
        }
        internal long GetBlockBytes(CompactTradeArchive.Block ca)
        {
            return ca.Bytes;
        }
        /// <summary>
        /// The limit of 2 keeps any further '=' inside the value, so "a=b=c" gives "a" and "b=c".
        /// </summary>
        internal string[] SplitKeyValue(string ca)
        {
            return ca.Split('=', 2);
        }
        internal bool IsNotApiKeyPair(string[] ca)
        {
            return !Uri.UnescapeDataString(ca[0]).Equals(Resources.Messages.Gv(), StringComparison.OrdinalIgnoreCase);
        }
        internal (string Key, string Value) ToUnescapedPair(string[] ca)
        {
            // A parameter with no '=' gets the resource default as its value.
            return (Uri.UnescapeDataString(ca[0]), ca.Length == 2 ? Uri.UnescapeDataString(ca[1]) : Resources.Messages.DJ());
        }
        internal string DateFlag((string Key, string Value) pair)
        {
            return pair.Key;
        }
        internal string GetPairValue((string Key, string Value) pair)
        {
            return pair.Value;
        }
        internal string GetScopeSymbol((string Key, string Value) pair)
        {
            // Both parts are escaped again before joining, so reserved characters in keys or
            // values survive the rebuild.
            return Uri.EscapeDataString(pair.Key) + Resources.Messages.KJ() + Uri.EscapeDataString(pair.Value);
        }
        internal bool IsNumberElement(JsonElement ca)
        {
            return ca.ValueKind == JsonValueKind.Number;
        }
        internal string GetSymbol(MassiveArchiveSecurityWindow ca)
        {
            return ca.Symbol;
        }
        internal string GetGroupKey(IGrouping<string, MassiveArchiveSecurityWindow> ca)
        {
            return ca.Key;
        }
        internal DateTime DateFlag((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.StartUtc;
        }
        internal DateTime GetPairValue((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.EndUtc;
        }
        internal string GetScopeSymbol((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return scope.SecurityIdentity;
        }
        internal ArchiveSlice CreateSymbolCoverage((DateTime StartUtc, DateTime EndUtc, string SecurityIdentity) scope)
        {
            return new ArchiveSlice(scope.StartUtc, scope.EndUtc, scope.SecurityIdentity);
        }
        internal bool HasMultipleCoverages(ArchiveSlice[] ca)
        {
            return ca.Length > 1;
        }
        internal bool HasCoverageRows(ArchiveSlice ca)
        {
            return ca.HasRows;
        }
        internal string PassThroughText(string ca)
        {
            return ca;
        }
        internal List<MassiveQuoteArchive.SelectionWindow> CreateQuoteWindowList(string ca)
        {
            return new List<MassiveQuoteArchive.SelectionWindow>();
        }
        internal string PassThroughSymbol(string ca)
        {
            return ca;
        }
        internal List<CompactTradeArchive.SelectionWindow> CreateTradeWindowList(string ca)
        {
            return new List<CompactTradeArchive.SelectionWindow>();
        }
        internal string PassThroughLabel(string ca)
        {
            return ca;
        }
        internal List<CompactTradeArchive.SelectionWindow> CreateEmptyTradeWindows(string ca)
        {
            return new List<CompactTradeArchive.SelectionWindow>();
        }
        internal string CountKey(KeyValuePair<string, ArchiveSlice[]> ca)
        {
            return ca.Key;
        }
        internal bool IsPopulated(ArchiveSlice ca)
        {
            return ca.HasRows;
        }
        internal string GetTickerCode(MassiveHistoricalTicker ca)
        {
            return ca.Ticker;
        }
        internal string GetShareClassFigi(MassiveHistoricalTicker ca)
        {
            return ca.ShareClassFigi;
        }
        internal string GetCompositeFigi(MassiveHistoricalTicker ca)
        {
            return ca.CompositeFigi;
        }
        internal string GetCik(MassiveHistoricalTicker ca)
        {
            return ca.Cik;
        }
        internal bool IsActiveTicker(MassiveHistoricalTicker ca)
        {
            return ca.Active;
        }
        internal string GetTickerText(MassiveHistoricalTicker ca)
        {
            return ca.Ticker;
        }
        internal bool HasActiveStatus(MassiveHistoricalTicker ca)
        {
            return ca.Active;
        }
        internal bool IsInactiveTicker(MassiveHistoricalTicker ca)
        {
            return !ca.Active;
        }
        internal bool DividendGroupHasDuplicates(IGrouping<string, MassiveHistoricalTicker> ca)
        {
            return ca.Count() > 1;
        }
    }
    private sealed class DownloadErrorFilter
    {
        public Dictionary<string, string> SymbolLookup;
        public MassiveDownloadResult DownloadResult;
        /// <summary>
        /// A symbol counts as successful only if it is in SymbolLookup and has no entry in
        /// DownloadResult.Errors.
        /// </summary>
        internal bool IsSuccessfulSymbol(string ca)
        {
            if (SymbolLookup.ContainsKey(ca))
            {
                return !DownloadResult.Errors.ContainsKey(ca);
            }
            return false;
        }
    }
    private sealed class CoverageContext
    {
        public CancellationToken CancelToken;
        public IReadOnlyDictionary<string, MarketDataCoverageRange> CoverageRanges;
        public Dictionary<string, List<MassiveTradeTick>> TradesBySymbol;
    }
    /// <summary>
    /// Loads a single trade date for one set of pending symbols, shrinking that set as results
    /// arrive.
    /// </summary>
    private sealed class CoverageLoader2
    {
        public DateTime TradeDate;
        public (DateTime FromUtc, DateTime ToUtc) CoverageBounds;
        public HashSet<string> PendingSymbols;
        public CoverageContext Context;
        internal bool IsCoverageInBounds(KeyValuePair<string, MarketDataCoverageRange> ca)
        {
            // A range overlaps the bounds if it starts before ToUtc and ends at or after FromUtc.
            // With bounds 09:30–16:00, a range ending at 09:30 counts but one starting at 16:00
            // does not.
            if (ca.Value.FromUtc < CoverageBounds.ToUtc)
            {
                return ca.Value.ToUtc >= CoverageBounds.FromUtc;
            }
            return false;
        }
        internal async Task LoadTradesAsync(string ca)
        {
            Dictionary<string, List<MassiveTradeTick>> tradesBySymbol = await GetTradeTicksBySymbolAsync(ca, PendingSymbols, TradeDate, Context.CancelToken).ConfigureAwait(false);
            foreach (var (symbol, trades) in tradesBySymbol)
            {
                var filter = new TradeRangeFilter();
                // Every symbol the fetch returns needs an entry in both CoverageRanges and
                // TradesBySymbol, or the indexers throw KeyNotFoundException.
                filter.Range = Context.CoverageRanges[symbol];
                // Removing each returned symbol from PendingSymbols, the same set handed to the
                // fetch above, keeps later calls on this loader from requesting symbols that
                // already came back.
                PendingSymbols.Remove(symbol);
                Context.TradesBySymbol[symbol].AddRange(trades.Where(filter.IsWithinRange));
            }
        }
    }
    private sealed class TradeRangeFilter
    {
        public MarketDataCoverageRange Range;
        /// <summary>
        /// Both ends are inclusive, so ticks stamped exactly at FromUtc or ToUtc are kept.
        /// </summary>
        internal bool IsWithinRange(MassiveTradeTick ca)
        {
            if (ca.TimestampUtc >= Range.FromUtc)
            {
                return ca.TimestampUtc <= Range.ToUtc;
            }
            return false;
        }
    }
    private sealed partial class DownloadContext2
    {
        public MassiveDownloadRequest Request;
        public MassiveDataService Service;
        public CancellationToken CancelToken;
        public List<string> Symbols6;
        public Action<MassiveDownloadProgressEvent> ProgressCallback;
        public Dictionary<string, string> Metadata;
        public long ProcessedCount;
        public Queue<(DateTime Day, List<DownloadItem> Windows, Task<Dictionary<string, List<MassiveTradeTick>>> Task)> PendingBatches;
        public int BatchIndex;
        public int State;
        public SemaphoreSlim Throttle;
    }
}
