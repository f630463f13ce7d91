using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using WELVORO.Data;
using WELVORO.Data.Loading;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService:IDisposable
{
private sealed partial class DownloadContext5
{
internal async Task ExecuteAsync()
{
MassiveFilteredSourceReceipt receipt=await PendingReceipts.Dequeue().ConfigureAwait(false);
// checked makes an overflow of the running total throw OverflowException instead of wrapping to a
// negative count.
TotalBytes=checked(TotalBytes+receipt.SelectedRecords);
OnProgress?.Invoke(new MassiveDownloadProgressEvent
{
Resolution=Request.Resolution,
Symbol=Cohort.Name,
TotalSymbols=Symbols9.Length,
CompletedSymbols=Processed+1==Limit?Symbols9.Length:0,
CompletedPeriods=Processed+1,
TotalPeriods=Limit,
CurrentPeriod=Days[Processed].ToString(Resources.Messages.DateFormat(),CultureInfo.InvariantCulture),
BarsDownloaded=TotalBytes
});
// Incremented after the event so Days[Processed] names the day just finished. With Limit 3, the
// third call reports period 3 of 3.
Processed++;
}
}
private sealed class LoadContext
{
public(DateTime Item1,DateTime Item2)RequestedRange;
public bool HasProvider;
public DownloadContext5 Context;
internal bool MatchesSecurityWindow(MassiveArchiveSecurityWindow window)
{
// Quote windows must also be marked available; other datasets match on time alone.
if(Context.DatasetName==Resources.Messages.QuotesDataset()&&window.QuoteAvailability!=Resources.Messages.AvailableStatus())
{
return false;
}
// Strict comparisons, so a window that only touches a range endpoint does not match.
return window.FromUtc<RequestedRange.Item2&&window.ToUtc>RequestedRange.Item1;
}
internal bool HasUnavailableIntervals()
{
if(!HasProvider)
{
return false;
}
if(Context.Source9==null)
{
return true;
}
// Without a provider this is false, and with a null source it is true.
return!Context.Source9.Intervals.Any(OverlapsRange);
}
internal bool OverlapsRange(MassiveProviderUnavailableInterval interval)
{
if(interval.Dataset!=Resources.Messages.QuotesDataset())
{
return false;
}
return interval.FromUtc<RequestedRange.Item2&&interval.ToUtc>RequestedRange.Item1;
}
}
private sealed class DownloadTarget
{
public DateTime StartUtc8;
public Task ReceiptTask;
public DownloadContext5 Context;
internal Task<MassiveFilteredSourceReceipt> Run()
{
return Context.DownloadDayAsync(StartUtc8,ReceiptTask);
}
}
private sealed class ArchivePathContext
{
public MassiveArchiveObject Archive3;
public string SelectionFingerprint;
public MassiveDataService Service;
public CancellationToken Cancellation;
internal string GetDirectory(string symbol)
{
return CompactTradeArchive.DirectoryFor(CompactTradeArchive.Root(Service.archiveRoot),symbol,DateOnly.FromDateTime(Archive3.DayUtc));
}
}
private sealed partial class ArchiveLoadContext
{
public(DateTime FirstUtc,DateTime LastUtc)Range;
public Dictionary<string,MassiveArchiveSecurityWindow[]> WindowsBySymbol;
public string CurrentSymbol;
public List<CompactTradeArchive.Row> Rows;
public Dictionary<string,string> BlockKeys;
public Dictionary<string,CompactTradeArchive.Manifest> Manifests;
public string[]ColumnNames;
public Dictionary<string,long> SourceCounts;
public Dictionary<string,long> LoadedCounts;
public long?MinTicks;
public long?MaxTicks;
public long TotalRows;
public Dictionary<string,ArchiveSlice[]> Slices;
public Dictionary<string,long> Offsets;
public ArchiveLoader Options;
public ArchivePathContext Context;
internal CompactTradeArchive.Manifest BuildManifest(string symbol)
{
return new CompactTradeArchive.Manifest
{
Symbol=symbol,
StartUtc=Range.FirstUtc,
EndUtc=Range.LastUtc,
SourceObjectKey=Context.Archive3.ObjectKey,
SelectionFingerprint=Context.SelectionFingerprint,
SelectionWindows=WindowsBySymbol[symbol].Select(DelegateCache.Instance.ToTradeSelection).ToList()
};
}
internal async Task FlushAsync()
{
if(CurrentSymbol==null||Rows.Count==0)
{
return;
}
// Rows are cleared only after the append completes, so a failed write leaves them buffered.
Context.Service.EnsureFreeSpace(BlockKeys[CurrentSymbol],FilteredArchiveDiskReserve);
await CompactTradeArchive.AppendBlockAsync(BlockKeys[CurrentSymbol],Manifests[CurrentSymbol],ColumnNames,Rows,Context.Service.FilteredArchiveCompression,Context.Cancellation).ConfigureAwait(false);
Rows.Clear();
}
internal bool IsChanged(KeyValuePair<string,long> entry)
{
// A key absent from LoadedCounts counts as 0, so a source count of 0 is unchanged.
return!(LoadedCounts.GetValueOrDefault(entry.Key)==entry.Value);
}
}
}
