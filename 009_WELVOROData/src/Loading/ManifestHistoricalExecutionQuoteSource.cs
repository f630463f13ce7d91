/*
 * Serves historical quotes for one symbol and time window from gzip-compressed, line-delimited
 * JSON cache files listed in a JSON manifest. The constructor reads and hashes the manifest,
 * checks its fixed fields and coverage, and confirms every listed file exists. LoadQuotesAsync
 * checks that the window is continuously covered, loads each overlapping file through a shared
 * cache of load tasks, and cuts each file to the window with a binary search. LoadCacheFileAsync
 * checks each file's hash, record order, count and first and last timestamps against its manifest
 * entry. Each completed call adds an audit record, readable through GetConsumedWindows.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELVORO.Core.Models;
using App.Text;

namespace WELVORO.Data.Loading;

public sealed class ManifestHistoricalExecutionQuoteSource : IHistoricalExecutionQuoteSource
{
    private readonly string _baseDirectory;
    /// <summary>
    /// Entries are clones, so they remain usable after the parsed manifest document is disposed at
    /// the end of the constructor.
    /// </summary>
    private readonly JsonElement[] _cacheEntries;
    private readonly object _sync = new();
    /// <summary>
    /// Holds one load task per cache-file key. Concurrent callers asking for the same file share a
    /// single read, and `_order` records insertion order for eviction. Access it only while holding
    /// `_sync`.
    /// </summary>
    private readonly Dictionary<string,Task<HistoricalExecutionQuote[]>> _cache = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private readonly List<HistoricalQuoteWindowAudit> _consumedWindows = new();
    /// <summary>
    /// Returns a copy taken under the lock, so callers never enumerate the list while another call
    /// is adding to it.
    /// </summary>
    public IReadOnlyList<HistoricalQuoteWindowAudit> GetConsumedWindows(){lock(_sync)return _consumedWindows.ToArray();}
    public string ProvenanceIdentity{get;}
    public string ManifestSha256{get;}
    public string Provider{get;}
    public string Feed{get;}
    public string SymbolMapping{get;}
    public string SourcePolicy{get;}
    public DateTime CoverageStartUtc{get;}
    public DateTime CoverageEndUtc{get;}
    public ManifestHistoricalExecutionQuoteSource(string manifestPath)
    {
        // Cache paths in the manifest are resolved against the manifest's own directory.
        var path=Path.GetFullPath(manifestPath); _baseDirectory=Path.GetDirectoryName(path)!;
        var manifestBytes=File.ReadAllBytes(path);
        // The digest covers the raw manifest bytes and is later stamped on every audit record.
        ManifestSha256=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(manifestBytes));
        using var document=JsonDocument.Parse(manifestBytes);
        var root=document.RootElement;
        // The manifest must carry an integer field equal to 1, or construction fails before any
        // other field is read.
        if(root.GetProperty(StringTable.GetCachedString588()).GetInt32()!=1)throw new InvalidDataException(StringTable.LoadString1102());
        ProvenanceIdentity=Required(root,StringTable.LoadString1103()); Provider=Required(root,StringTable.GetCachedString656()); Feed=Required(root,StringTable.LoadString1104()); SymbolMapping=Required(root,StringTable.LoadString1105()); SourcePolicy=Required(root,StringTable.LoadString1106());
        if(Provider!=StringTable.LoadText743()||Feed!=StringTable.LoadText744()||SymbolMapping!=StringTable.Literal241()||SourcePolicy!=StringTable.LoadText745())throw new InvalidDataException(StringTable.LoadString1107());
        var coverage=root.GetProperty(StringTable.LoadString1108());
        CoverageStartUtc=ParseUtc(Required(coverage,StringTable.LoadString1109()));CoverageEndUtc=ParseUtc(Required(coverage,StringTable.GetCachedString540()));if(CoverageEndUtc<=CoverageStartUtc)throw new InvalidDataException(StringTable.LoadString1110());
        // Cloning is required because `document` is disposed when the constructor returns, which
        // would invalidate the original elements.
        var entries=root.GetProperty(StringTable.LoadString1111()); _cacheEntries=entries.EnumerateArray().Select(x=>x.Clone()).ToArray();
        // Only existence and one fixed field are checked here. Hashes and contents are verified
        // lazily when a file is first loaded.
        foreach(var e in _cacheEntries){if(!File.Exists(ResolveCachePath(Required(e,StringTable.Literal304()))))throw new InvalidDataException(StringTable.LoadString1112()+Required(e,StringTable.Literal304()));if(Required(e,StringTable.LoadString1113())!=StringTable.LoadString1114())throw new InvalidDataException(StringTable.LoadString1115());}
    }
    public async IAsyncEnumerable<HistoricalExecutionQuote> LoadQuotesAsync(Symbol symbol,DateTime startUtc,DateTime endUtc,[EnumeratorCancellation]CancellationToken cancellationToken=default)
    {
        // The bounds must be UTC-kind, lie inside the manifest coverage, and form a non-empty
        // window.
        if(startUtc.Kind!=DateTimeKind.Utc||endUtc.Kind!=DateTimeKind.Utc||startUtc<CoverageStartUtc||endUtc>CoverageEndUtc||endUtc<=startUtc)throw new InvalidDataException(StringTable.LoadString1231());
        var selected=_cacheEntries.Where(e=>Required(e,StringTable.GetCachedString594())==symbol.Ticker&&ParseUtc(Required(e,StringTable.GetCachedString540()))>startUtc&&ParseUtc(Required(e,StringTable.LoadString1109()))<endUtc).ToArray();
        var coveredUntil=startUtc;
        foreach(var entry in selected.OrderBy(e=>ParseUtc(Required(e,StringTable.LoadString1109()))))
        {
            if(ParseUtc(Required(entry,StringTable.LoadString1109()))>coveredUntil)break;
            var entryEnd=ParseUtc(Required(entry,StringTable.GetCachedString540()));
            if(entryEnd>coveredUntil)coveredUntil=entryEnd;
        }
        if(coveredUntil<endUtc)throw new InvalidDataException($"{StringTable.LoadString1232()}{symbol}{StringTable.LoadString1233()}");
        // One tick is 100 ns, so this gives nanoseconds since the Unix epoch. `checked` turns an
        // overflow into an OverflowException.
        var startNanoseconds=checked((startUtc.Ticks-DateTime.UnixEpoch.Ticks)*100L);
        var endNanoseconds=checked((endUtc.Ticks-DateTime.UnixEpoch.Ticks)*100L);
        var windowEntries=selected.Where(e=>e.GetProperty(StringTable.LoadText1035()).GetInt64()>0L&&e.GetProperty(StringTable.LoadString1229()).GetInt64()>=startNanoseconds&&e.GetProperty(StringTable.LoadString1230()).GetInt64()<endNanoseconds).ToArray();
        var selectedQuotes=new List<HistoricalExecutionQuote>();
        foreach(var entry in windowEntries)
        {
            var cacheFile=Required(entry,StringTable.Literal304());
            Task<HistoricalExecutionQuote[]> task;
            // Loads run with CancellationToken.None, so one caller's cancellation cannot fail a
            // load shared with others. The cache holds at most 32 files and evicts in insertion
            // order, not by recent use.
            lock(_sync){if(!_cache.TryGetValue(cacheFile,out task!)){task=LoadCacheFileAsync(entry,symbol,CancellationToken.None);_cache.Add(cacheFile,task);_order.Enqueue(cacheFile);while(_order.Count>32)_cache.Remove(_order.Dequeue());}}
            HistoricalExecutionQuote[] quotes;
            // A load that failed is dropped from the cache so a later caller loads the file again.
            try{quotes=await task.WaitAsync(cancellationToken);}
            catch{if(task.IsFaulted||task.IsCanceled)lock(_sync){if(_cache.TryGetValue(cacheFile,out var cached)&&cached==task)_cache.Remove(cacheFile);}throw;}
            // This is a lower-bound search for the first quote at or after the start, relying on
            // the ascending order LoadCacheFileAsync enforces. For timestamps [5,10,10,20] and a
            // start of 10, it returns index 1.
            var low=0;var high=quotes.Length;
            while(low<high){var mid=low+(high-low)/2;if(quotes[mid].SourceTimestampNanoseconds>=startNanoseconds)high=mid;else low=mid+1;}
            for(var i=low;i<quotes.Length&&quotes[i].SourceTimestampNanoseconds<endNanoseconds;i++)
            {
                // Cached arrays are shared between calls, so a differing symbol gets a copy via
                // `with` instead of changing the cached quote.
                var normalizedQuote=quotes[i].Symbol==symbol ? quotes[i] : quotes[i] with{Symbol=symbol};
                selectedQuotes.Add(normalizedQuote);
            }
        }
        // Files are read in manifest order, so files listed out of time order or overlapping each
        // other fail here.
        for(var i=1;i<selectedQuotes.Count;i++)
            if(selectedQuotes[i].SourceTimestampNanoseconds<selectedQuotes[i-1].SourceTimestampNanoseconds)throw new InvalidDataException(StringTable.LoadString1234());
        // Everything above runs on the first MoveNextAsync, so the audit is recorded before any
        // quote is yielded, even if the consumer stops early.
        lock(_sync)_consumedWindows.Add(new HistoricalQuoteWindowAudit{Symbol=symbol.Ticker,StartUtc=startUtc,EndUtc=endUtc,CacheFile=StringTable.Literal163(),Sha256=ManifestSha256,Records=selectedQuotes.Count,RawPageSha256s=windowEntries.Where(e=>e.TryGetProperty(StringTable.LoadString1227(),out _)).Select(e=>Required(e,StringTable.LoadString1227())).ToArray()});
        foreach(var quote in selectedQuotes){cancellationToken.ThrowIfCancellationRequested();yield return quote;}
    }
    private async Task<HistoricalExecutionQuote[]> LoadCacheFileAsync(JsonElement entry, Symbol symbol, CancellationToken cancellationToken)
    {
        var cacheFile=ResolveCachePath(Required(entry,StringTable.Literal304()));FileStream? stream=null;
        try
        {
            stream=new(cacheFile,FileMode.Open,FileAccess.Read,FileShare.Read,131072,FileOptions.SequentialScan|FileOptions.Asynchronous);
            // Hashes the whole compressed file first. The stream is then rewound and the file is
            // decompressed only if the digest matches the entry's recorded value.
            var actual=Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream,cancellationToken));
            if(!actual.Equals(Required(entry,StringTable.LoadText1018()),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(StringTable.LoadString1235()+cacheFile);
            stream.Position=0;await using var zip=new GZipStream(stream,CompressionMode.Decompress,leaveOpen:true);using var reader=new StreamReader(zip);
            long recordOrdinal=0;
            long? firstTimestamp=null;long? lastTimestamp=null;
            var quotes=new List<HistoricalExecutionQuote>();
            // Each line is one JSON object. Record ordinals are zero-based positions within the
            // file.
            while(await reader.ReadLineAsync(cancellationToken) is {} line)
            {
                using var document=JsonDocument.Parse(line);var root=document.RootElement;
                var timestamp=root.GetProperty(StringTable.LoadString1236()).GetInt64();
                var quote=new HistoricalExecutionQuote{Symbol=symbol,SourceTimestampNanoseconds=timestamp,SourceIdentity=actual,SourceRecordOrdinal=recordOrdinal,SourceOrdinalBasis=StringTable.LoadString1237(),Bid=Required(root.GetProperty(StringTable.LoadString1238())),Ask=Required(root.GetProperty(StringTable.LoadString1239())),BidSize=root.GetProperty(StringTable.LoadString1240()).GetInt64(),AskSize=root.GetProperty(StringTable.LoadString1241()).GetInt64(),Conditions=root.GetProperty(StringTable.GetCachedString575()).EnumerateArray().Select(x=>x.GetString()??throw new InvalidDataException(StringTable.LoadString1228())).ToArray(),Classification=Required(root,StringTable.LoadString1242())};
                // Rejects a record whose ticker differs, whose timestamp is negative or goes
                // backwards, whose prices or sizes are negative, or whose second timestamp string
                // differs from TimestampUtc by more than one tick.
                if(Required(root,StringTable.GetCachedString594())!=symbol.Ticker||timestamp<0||lastTimestamp!=null&&timestamp<lastTimestamp||quote.Bid<0||quote.Ask<0||quote.BidSize<0||quote.AskSize<0||Math.Abs((ParseUtc(Required(root,StringTable.LoadText886()))-quote.TimestampUtc).Ticks)>1L)
                    throw new InvalidDataException($"{StringTable.LoadString1243()}{symbol}{StringTable.LoadString1244()}{cacheFile}{StringTable.Literal84()}");
                firstTimestamp??=timestamp;lastTimestamp=timestamp;recordOrdinal++;quotes.Add(quote);
            }
            // The record count must match the entry. A non-empty file must also start and end on
            // the entry's recorded timestamps. An empty file passes only when the entry's count is
            // zero.
            if(recordOrdinal==entry.GetProperty(StringTable.LoadText1035()).GetInt64()&&(recordOrdinal<=0||firstTimestamp==entry.GetProperty(StringTable.LoadString1230()).GetInt64()&&lastTimestamp==entry.GetProperty(StringTable.LoadString1229()).GetInt64()))
                return quotes.ToArray();
            throw new InvalidDataException(StringTable.LoadString1245()+cacheFile);
        }
        finally{if(stream!=null)await stream.DisposeAsync();}
    }
    /// <summary>
    /// Rejects rooted paths and any path that escapes the base directory through "..". Appending
    /// the separator stops a sibling directory such as "base2" from matching "base" as a prefix.
    /// </summary>
    private string ResolveCachePath(string path){var full=Path.GetFullPath(Path.Combine(_baseDirectory,path));if(Path.IsPathRooted(path)||!full.StartsWith(_baseDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(StringTable.LoadString1116());return full;}
    /// <summary>
    /// GetProperty throws if the field is absent, and GetString throws if the field is not a string
    /// or null. Null and empty strings are rejected here.
    /// </summary>
    private static string Required(JsonElement element,string name){var v=element.GetProperty(name).GetString();if(v==null||v.Length==0)throw new InvalidDataException(StringTable.LoadString1117()+name+StringTable.LoadString1118());return v;}
    /// <summary>
    /// Strings without an offset are read as UTC; strings with one are converted to UTC.
    /// </summary>
    private static DateTime ParseUtc(string value)=>DateTimeOffset.Parse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
    /// <summary>
    /// Accepts a price either as a JSON number or as a string parsed with invariant culture.
    /// </summary>
    private static decimal Required(JsonElement element) => element.ValueKind==JsonValueKind.String ? decimal.Parse(element.GetString()!,System.Globalization.CultureInfo.InvariantCulture) : element.GetDecimal();
}
