/*
 * Nested helper classes of MassiveDataService for downloading cohorts and loading archived market
 * data. CohortDownloadContext.ExecuteAsync takes one pending receipt per call, adds it to a
 * running total and reports progress. LoadContext matches security windows and provider intervals
 * against a requested time range, and DownloadTarget passes a day's download to its cohort
 * context. ArchiveLoadContext reads a CSV stream from an archive reader and checks the header and
 * each row. It tracks per-symbol state and then either hands quote ticks to an ArchiveLoader or
 * buffers trade rows per symbol and appends them as blocks next to a manifest from BuildManifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
using WELVORO.Massive.Models;
using Archive;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService:IDisposable
{
private sealed partial class CohortDownloadContext
{
internal async Task ExecuteAsync()
{
MassiveFilteredSourceReceipt receipt=await PendingReceipts.Dequeue().ConfigureAwait(false);
// The checked addition throws OverflowException instead of wrapping, so the running total reported
// as BarsDownloaded can never turn negative.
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
// The counter is incremented only after the event, so Days[Processed] above names the period that
// was just received.
Processed++;
}
}
private sealed class LoadContext
{
public(DateTime Item1,DateTime Item2)RequestedRange;
public bool HasProvider;
public CohortDownloadContext Context;
internal bool MatchesSecurityWindow(MassiveArchiveSecurityWindow window)
{
// For the quotes dataset, a window must also carry the available status.
if(Context.DatasetName==Resources.Messages.QuotesDataset()&&window.QuoteAvailability!=Resources.Messages.AvailableStatus())
{
return false;
}
// The strict comparisons treat ranges as half-open, so a window that only touches the requested
// range at an endpoint (ToUtc equal to the range start) does not match.
return window.FromUtc<RequestedRange.Item2&&window.ToUtc>RequestedRange.Item1;
}
internal bool HasUnavailableIntervals()
{
// Without a provider this always returns false, whatever the source holds.
if(!HasProvider)
{
return false;
}
if(Context.Source9==null)
{
return true;
}
// Returns true when the source has no interval that OverlapsRange accepts.
return!Context.Source9.Intervals.Any(OverlapsRange);
}
internal bool OverlapsRange(MassiveProviderUnavailableInterval interval)
{
// Only quotes-dataset intervals can overlap; intervals of any other dataset are ignored.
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
public CohortDownloadContext Context;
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
// The directory comes from the archive root, the symbol and the UTC calendar day of the archive
// object.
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
// WindowsBySymbol must contain the symbol, or the indexer throws KeyNotFoundException.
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
// Does nothing when no symbol is active or nothing is buffered, so it is safe to call repeatedly.
if(CurrentSymbol==null||Rows.Count==0)
{
return;
}
// Disk space is reserved before the append, and Rows is cleared only after the append succeeds, so
// a failed append keeps the buffered rows.
Context.Service.EnsureFreeSpace(BlockKeys[CurrentSymbol],FilteredArchiveDiskReserve);
await CompactTradeArchive.AppendBlockAsync(BlockKeys[CurrentSymbol],Manifests[CurrentSymbol],ColumnNames,Rows,Context.Service.FilteredArchiveCompression,Context.Cancellation).ConfigureAwait(false);
Rows.Clear();
}
internal bool IsChanged(KeyValuePair<string,long> entry)
{
// A key missing from LoadedCounts counts as 0, so an entry with a nonzero value shows as changed.
return!(LoadedCounts.GetValueOrDefault(entry.Key)==entry.Value);
}
}
    private sealed partial class ArchiveLoadContext
    {
        internal async Task<bool> ReadRowsAsync(Stream stream, CancellationToken cancellationToken)
        {
            // Only an ArchiveReader is accepted, because ChunkedStream wraps the reader directly.
            if (!(stream is global::Archive.ArchiveReader archiveReader))
            {
                throw new InvalidOperationException(Resources.Messages.Rz());
            }

            using global::Archive.ChunkedStream chunkStream = new global::Archive.ChunkedStream(archiveReader);
            using StreamReader reader = new StreamReader(chunkStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true, 1048576, leaveOpen: true);

            // A null first line means the stream is empty, which is rejected as invalid data.
            string header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
                ?? throw new InvalidDataException(Resources.Messages.rA());

            ColumnNames = SplitCsvFields(header).ToArray();
            Dictionary<string, int> columnIndex = BuildHeaderIndex(ColumnNames);
            bool isTradeDataset = Context.Archive3.Dataset == Resources.Messages.bk();
            TradeRecord schema = isTradeDataset ? BuildColumnLayout(header) : default;
            // The header index must hold one entry per header field, otherwise the header is
            // rejected.
            if (columnIndex.Count != ColumnNames.Length)
            {
                throw new InvalidDataException(Resources.Messages.ra());
            }

            // These two indexes locate the symbol and timestamp that ReadRowKey extracts from
            // every row.
            int firstIndex = GetRequiredColumnIndex(columnIndex, Resources.Messages.Bw(), Resources.Messages.rB());
            int depth = GetRequiredColumnIndex(columnIndex, Resources.Messages.bx(), Resources.Messages.rB());
            string[] requiredColumns = isTradeDataset
                ? new string[] { Resources.Messages.CB(), Resources.Messages.CC() }
                : new string[] { Resources.Messages.dp(), Resources.Messages.dq(), Resources.Messages.dQ(), Resources.Messages.dR() };
            // These columns are only checked for presence; their indexes are not kept.
            foreach (string column in requiredColumns)
            {
                GetRequiredColumnIndex(columnIndex, column, Resources.Messages.rB());
            }

            string continuation = null;
            // Both range bounds are converted to Unix nanoseconds, and rows must fall in [start,
            // end).
            long position = MassiveQuoteArchive.ToUnixNanoseconds(Range.Item1);
            long endTicks = MassiveQuoteArchive.ToUnixNanoseconds(Range.Item2);

            string line;
            while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                (string currentSymbol, long timestamp) = MassiveDataService.ReadRowKey(line, ColumnNames.Length, firstIndex, depth, ref continuation);
                // A row with an empty symbol or a timestamp outside the range fails the whole
                // load.
                if (currentSymbol.Length == 0 || timestamp < position || timestamp >= endTicks)
                {
                    throw new InvalidDataException(Resources.Messages.rC());
                }

                // SourceCounts holds each symbol's last timestamp. Timestamps may repeat but must
                // not go backwards within a symbol.
                if (SourceCounts.TryGetValue(currentSymbol, out long previousTimestamp) && timestamp < previousTimestamp)
                {
                    throw new InvalidDataException(Resources.Messages.rb());
                }

                SourceCounts[currentSymbol] = timestamp;
                // Every valid row is counted and updates the min/max bounds, even rows that the
                // slice filter below skips.
                LoadedCounts[currentSymbol] = LoadedCounts.GetValueOrDefault(currentSymbol) + 1;
                if (!MinTicks.HasValue || timestamp < MinTicks.Value)
                {
                    MinTicks = timestamp;
                }

                if (!MaxTicks.HasValue || timestamp > MaxTicks.Value)
                {
                    MaxTicks = timestamp;
                }

                // lineNumber is the zero-based row position in the whole stream. It is taken
                // before filtering, so skipped rows still use up numbers.
                long lineNumber = TotalRows++;
                // Rows of symbols without slices, or with timestamps outside their slices, stop
                // here after the bookkeeping above.
                if (!Slices.TryGetValue(currentSymbol, out ArchiveSlice[] scopes) || !IsTimestampInScopes(scopes, timestamp))
                {
                    continue;
                }

                List<string> currentFields = SplitCsvFields(line);
                Offsets[currentSymbol]++;
                // When Options is set, matching rows go to the ArchiveLoader as quote ticks and
                // are never buffered here.
                if (Options != null)
                {
                    // Dividing by 100 turns nanoseconds into 100-ns .NET ticks. For example,
                    // 1,000,000,000 ns becomes 10,000,000 ticks, which is one second after the
                    // epoch; .Date keeps only the day.
                    MassiveQuoteTick tick = BuildQuoteTick(currentFields, columnIndex, ColumnNames, currentSymbol, DateTime.UnixEpoch.AddTicks(timestamp / 100L).Date, null);
                    await Options.AppendTickAsync(currentSymbol, tick, lineNumber, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    continue;
                }

                ParseTradeTick(currentFields, schema, currentSymbol, DateTime.UnixEpoch.AddTicks(timestamp / 100L));
                // A change of symbol flushes the previous symbol's rows, so each appended block
                // holds a single symbol.
                if (CurrentSymbol != currentSymbol)
                {
                    await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
                    CurrentSymbol = currentSymbol;
                }

                Rows.Add(new CompactTradeArchive.Row(lineNumber, currentFields.ToArray()));
                // Buffers are capped at 50,000 rows per block; FlushAsync clears the list
                // afterwards.
                if (Rows.Count == 50000)
                {
                    await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            // The chunk stream is completed before the final flush writes the last partial block.
            await chunkStream.CompleteAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await FlushAsync().ConfigureAwait(continueOnCapturedContext: false);
            return true;
        }
    }
}
