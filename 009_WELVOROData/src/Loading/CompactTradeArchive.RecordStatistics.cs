/*
 * Validates JSON selection-window entries and CSV trade rows, and counts records that fall inside
 * selected UTC time ranges. Counting works block by block from a manifest. A block that
 * TryGetBlockStatistics accepts whole contributes its stored totals, and a block that no range
 * touches contributes nothing. Only the remaining blocks are decoded and scanned.
 * MeasureReplayRecords adds up the archive parts after removing time held by blocked receipts,
 * then adds native-file counts for time that no selected or blocked receipt covers, merging
 * everything with SelectionStatistics.Combine.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using App.Text;
using Microsoft.Win32.SafeHandles;

namespace WELVORO.Data.Loading;
public static partial class CompactTradeArchive
{
    /// <summary>
    /// Needs start and end timestamps, both of UTC kind, with start strictly before end. Exactly
    /// one manifest window must overlap that interval, filtered by security identity when the
    /// optional tag is present. The entry added to seen keeps the requested bounds and takes the
    /// matched window's identity.
    /// </summary>
    private static void ReadSelectionWindows(JsonElement scope,Manifest m,List<SelectionWindow> seen)
    {
        if(!scope.TryGetProperty(StringTable.GetCachedString598(),out var w))
            throw new InvalidDataException(StringTable.GetCachedString637());
        DateTime f,t;
        if(!(w.TryGetDateTime(out f)&&scope.TryGetProperty(StringTable.GetCachedString599(),out var e)&&e.TryGetDateTime(out t)&&f.Kind==DateTimeKind.Utc&&t.Kind==DateTimeKind.Utc&&f<t))
            throw new InvalidDataException(StringTable.GetCachedString637());
        var tag=scope.TryGetProperty(StringTable.GetCachedString638(),out var q)?q.GetString():null;
        // Overlap is strict on both sides, so a window ending exactly at f does not match; zero
        // matches and several matches both throw.
        var scoped=GetSelectionWindowsOrDefault(m).Where(x=>(tag is null||x.SecurityIdentity==tag)&&x.StartUtc<t&&f<x.EndUtc).ToArray();
        if(scoped.Length!=1)
            throw new InvalidDataException(StringTable.GetCachedString637());
        var s=scoped[0];
        seen.Add(new SelectionWindow(f,t,s.SecurityIdentity));
    }
    private static bool MatchesPathSuffix(string p,string s)
    {
        // Backslashes become forward slashes so Windows-style paths compare the same way; the
        // match is either exact equality or an ordinal ending of s preceded by a fixed string.
        var n=p.Replace('\\','/');
        return n==s||n.EndsWith(StringTable.GetCachedString639()+s,StringComparison.Ordinal);
    }
    private static bool HasStringProperty(JsonElement e,string n,string v)
    {
        if(e.TryGetProperty(n,out var x))
            return x.ValueKind==JsonValueKind.String&&x.GetString()==v;
        return false;
    }
    private static bool HasDateProperty(JsonElement element, string property, DateOnly value)
    {
        // Returns true only for a string that parses as a UTC DateTime at exactly midnight on the
        // given date; local or unspecified kinds fail.
        if(element.TryGetProperty(property,out var e)&&e.ValueKind==JsonValueKind.String&&e.TryGetDateTime(out var d))
            return d.Kind==DateTimeKind.Utc&&d.TimeOfDay==TimeSpan.Zero&&DateOnly.FromDateTime(d)==value;
        return false;
    }
    /// <summary>
    /// Accepts exactly 64 characters, each a hex digit in either case, and returns the input
    /// unchanged; null or any other length throws.
    /// </summary>
    private static string ValidateHexHash(string? raw){if(raw is null||raw.Length!=64||!raw.All(Uri.IsHexDigit))throw new InvalidDataException(StringTable.GetCachedString640());return raw;}
    private static (decimal Price,decimal Size,int[]? Flags,int? Exchange,bool Integral)ParseRecordFields(string path,Dictionary<string,int> header,string[] fields)
    {
        // Returns null both when the column is missing from the header and when the row is shorter
        // than its index, so short rows read as absent columns.
        string? GetRowText(string name)=>header.TryGetValue(name,out var i)&&i<fields.Length?fields[i]:null;
        var price=decimal.Parse(GetRowText(StringTable.Literal197())??throw new InvalidDataException(StringTable.GetCachedString641()),NumberStyles.Float,CultureInfo.InvariantCulture);
        // Size comes from the first named column and falls back to the second; if neither is
        // present it throws.
        var size=decimal.Parse(GetRowText(StringTable.GetCachedString583())??GetRowText(StringTable.GetCachedString574())??throw new InvalidDataException(StringTable.GetCachedString642()),NumberStyles.Float,CultureInfo.InvariantCulture);
        if(price<=0)throw new InvalidDataException(StringTable.GetCachedString643());
        var flagsText=GetRowText(StringTable.GetCachedString575())?.Trim();
        int[]? flags;
        if(flagsText is null)flags=null;
        else{
            // Brackets must be both present or both absent. "[1,2]" and "1,2" both give {1,2},
            // "[1,2" throws, and "[]" gives an empty array because empty entries are dropped.
            if(flagsText.StartsWith('[')!=flagsText.EndsWith(']'))throw new InvalidDataException(StringTable.GetCachedString644());
            flags=flagsText.Trim('[',']').Split(',',StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }
        var exchangeText=GetRowText(StringTable.GetCachedString576());
        int? exchange=exchangeText is null?null:int.Parse(exchangeText,CultureInfo.InvariantCulture);
        bool integral=MassiveTradeArchiveQuality.ValidateArchiveQuantity(size,flags,exchange,path);
        return (price,size,flags,exchange,integral);
    }
    public static SelectionStatistics MeasureReplayRecords(IEnumerable<(string CsvPath,Manifest Manifest)> parts,SafeFileHandle native,AmmbHeader header,DateTime from,DateTime to,IReadOnlyList<MarketDataCoverageReceipt> selected,IReadOnlyList<MarketDataCoverageReceipt> blocked,CancellationToken ct)
    {
        // A reversed interval yields empty statistics without reading anything.
        var stats=new SelectionStatistics();if(to<from)return stats;
        var blockedReceipts=blocked;
        foreach(var(path,m)in parts)
        {
            // One tick is added to the end so records stamped exactly at to are counted; the time
            // held by blocked receipts is then removed from each effective range.
            var scope=GetEffectiveSelectionRanges(m,from,to.AddTicks(1))
                .SelectMany(x=>MarketDataCoverage.GetUncoveredRanges(x.FromUtc,x.ToUtc,blockedReceipts))
                .Select(x=>(x.FromUtc,x.ToUtc));
            stats=stats.Combine(GetStatisticsForRanges(Path.GetDirectoryName(path)!,m,scope,ct));
        }
        // Native counting runs only when both the handle and the header are available.
        if(native==null||header is null)return stats;
        foreach(var range in MarketDataCoverage.GetUncoveredRanges(from,to,selected.Concat(blockedReceipts)))
        {
            ct.ThrowIfCancellationRequested();
            // The end is again extended by one tick to keep it inclusive. Native records report
            // zero administrative zero-size rows, and a range with no first or last time adds
            // nothing.
            var (count,first,last)=AmmbHeaderReader.ReadRecordRange(native,header,range.FromUtc,range.ToUtc.AddTicks(1));
            if(first.HasValue&&last.HasValue)stats=stats.Combine(new(count,0,ToNs(first.Value),ToNs(last.Value)));
        }
        return stats;
    }
    public static SelectionStatistics GetSelectionStatistics(string directory,Manifest manifest)=>
        GetStatisticsForRanges(directory,manifest,GetEffectiveSelectionRanges(manifest,manifest.StartUtc,manifest.EndUtc),CancellationToken.None);
    public static SelectionStatistics GetStatisticsForRanges(
        string directory,Manifest manifest,IEnumerable<(DateTime FromUtc,DateTime ToUtc)> selectedRanges,CancellationToken cancellationToken)
    {
        var ranges=selectedRanges.Select(r=>(ToNs(r.FromUtc),ToNs(r.ToUtc))).ToArray();
        // With no ranges, the blocks are never touched.
        if(ranges.Length==0)return default;
        var stats=default(SelectionStatistics);
        foreach(var block in manifest.Blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(TryGetBlockStatistics(block,ranges,out var wholeBlock))stats=stats.Combine(wholeBlock);
            else
            {
                // Waits synchronously on the async read; only partially overlapping blocks reach
                // this decode.
                var decoded=ReadBlockAsync(directory,block,cancellationToken).GetAwaiter().GetResult();
                stats=stats.Combine(ComputeSelectionStatistics(manifest.Symbol,block,decoded,ranges));
            }
        }
        return stats;
    }
    /// <summary>
    /// Counts selector-matching rows in a block that has already been decoded.
    /// </summary>
    public static SelectionStatistics GetBlockSelectionStatistics(Manifest manifest,Block block,ExactColumnBlock.Decoded decoded)
    {
        var ranges=GetSelectionRangeTicks(manifest);
        return TryGetBlockStatistics(block,ranges,out var wholeBlock)
            ? wholeBlock
            : ComputeSelectionStatistics(manifest.Symbol,block,decoded,ranges);
    }
    private static (long FromNs,long ToNs)[] GetSelectionRangeTicks(Manifest manifest)=>
        GetEffectiveSelectionRanges(manifest,manifest.StartUtc,manifest.EndUtc).Select(r=>(ToNs(r.FromUtc),ToNs(r.ToUtc))).ToArray();
    private static bool TryGetBlockStatistics(
        Block block,IReadOnlyList<(long FromNs,long ToNs)> ranges,out SelectionStatistics wholeBlockStatistics)
    {
        // A block lying within any range returns its stored totals. Otherwise the method returns
        // true with default statistics when no range contains or touches the block, and false,
        // meaning the caller must decode and scan it, when some range does.
        if(ranges.Any(range=>BlockWithinRange(block,range.FromNs,range.ToNs)))
        {wholeBlockStatistics=new(block.Records,block.AdministrativeZeroSizeRecords,block.FirstNs,block.LastNs);return true;}
        wholeBlockStatistics=default;
        return !ranges.Any(range=>ContainsOrTouches(block,range.FromNs,range.ToNs));
    }
}
