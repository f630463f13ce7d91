/*
 * Helper objects for MassiveDataService: one writes active ticker details as delimited text lines
 * to a stream, one writes a string as UTF-8 bytes, and two carry per-operation state in public
 * fields. The caller fills ArchiveFetchContext, then calls ProcessSourcesAsync once per ticker
 * index; each call reads quotes for one symbol under a shared semaphore and stores the result in
 * the same index of Sources, so Tickers and Sources must line up. CohortDownloadContext bundles
 * the settings, gates, counters and filters for downloading one archive cohort, with helpers that
 * build a placeholder window and compare object sizes with the capacity plan.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Core;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private sealed partial class TickerDetailsReader
        {
            /// <summary>
            /// Writes one header line, then one line per active entry in Details, sorted by ticker
            /// ignoring case; inactive entries produce no line.
            /// </summary>
            internal async Task ReadTickerDetailsAsync(Stream stream, CancellationToken cancellationToken)
            {
                // UTF8Encoding(false) writes no byte order mark, -1 selects the default buffer
                // size, and leaveOpen true keeps the caller's stream open after the writer is
                // disposed.
                await using (var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, true))
                {
                    await writer.WriteLineAsync(Resources.Messages.RX().AsMemory(), cancellationToken).ConfigureAwait(false);

                    var activeDetails = Details
                        .Where(details => details.Active)
                        .OrderBy(details => details.Ticker, StringComparer.OrdinalIgnoreCase);

                    foreach (MassiveTickerDetails details in activeDetails)
                    {
                        string type = ValidateSupportedValue(details.Type);
                        string name = EscapeCsvField(details.Name);
                        // Upper-casing with the invariant culture keeps the output the same
                        // whatever the current culture is.
                        string currency = details.CurrencyName.ToUpperInvariant();
                        string ticker = details.Ticker.ToUpperInvariant();
                        // The first argument is the separator; the other thirteen values become
                        // the fields in this fixed order, with the ticker appearing twice, so
                        // reordering them changes the layout of every line.
                        string line = string.Join(
                            Resources.Messages.Rw(),
                            Resources.Messages.bg(),
                            ticker,
                            type,
                            name,
                            currency,
                            Resources.Messages.Mg(),
                            Resources.Messages.Rx(),
                            Resources.Messages.Mg(),
                            ticker,
                            Resources.Messages.Mg(),
                            Resources.Messages.Mg(),
                            Resources.Messages.RY(),
                            Resources.Messages.lV());
                        await writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
                    }

                    // Flushing here writes any buffered lines under the cancellation token before
                    // the writer is disposed.
                    await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private sealed class TextFileWriter
        {
            public string Text;

            internal Task WriteTextAsync(Stream stream, CancellationToken cancellationToken)
            {
                // Encoding.UTF8.GetBytes emits no byte order mark and encodes the whole text into
                // one array before writing.
                return stream.WriteAsync(Encoding.UTF8.GetBytes(Text), cancellationToken).AsTask();
            }
        }

        private sealed class ArchiveFetchContext
        {
            /// <summary>
            /// Item1 and Item2 are passed to MergeSecurityWindows as the two ends of the range.
            /// </summary>
            public (DateTime, DateTime) DateRange;
            public string[] Tickers;
            public FilteredSourceCatalog Catalog;
            public SemaphoreSlim Gate;
            public ArchiveRequest[] Sources;
            public MassiveDataService Service;
            public DateTime StartDate;
            public string Prefix;
            public Dictionary<string, List<SecurityWindowGroup>> GroupedWindows;
            public string Scope;
            public LoadOptions StoragePlan;

            /// <summary>
            /// Merges all windows in one keyed group, using both ends of DateRange as bounds.
            /// </summary>
            internal List<SecurityWindowGroup> GroupToWindows(IGrouping<string, MassiveArchiveSecurityWindow> group)
            {
                return MergeSecurityWindows(group, DateRange.Item1, DateRange.Item2);
            }

            internal async ValueTask ProcessSourcesAsync(int index, CancellationToken cancellationToken)
            {
                string symbol = Tickers[index];
                // With a catalog set, only symbols listed in RefreshSymbols are fetched, and a
                // skipped index leaves its Sources slot unchanged; without a catalog, every symbol
                // is fetched.
                if (Catalog != null && !Catalog.RefreshSymbols.Contains(symbol))
                {
                    return;
                }

                // The wait comes after the filter, so skipped symbols never take a permit, and
                // Gate caps how many reads run at once across indices.
                await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The indexer throws KeyNotFoundException if GroupedWindows has no entry for
                    // the symbol.
                    Sources[index] = await Service.ReadQuotesAsync(
                        StartDate,
                        DateRange,
                        Prefix,
                        symbol,
                        GroupedWindows[symbol],
                        Scope,
                        StoragePlan,
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Releasing in finally returns the permit even when the read fails or is
                    // cancelled; a cancelled WaitAsync never enters the try, so no permit is
                    // released for it.
                    Gate.Release();
                }
            }
        }

        private sealed partial class CohortDownloadContext
        {
            public MassiveDataService Service;
            public MassiveDownloadRequest Request;
            public Action<MassiveDownloadProgressEvent> OnProgress;
            public DateTime LastAvailableUtc;
            public DateTime CutoffUtc;
            public MassiveFilteredArchiveCapacityPlan CapacityPlan;
            public CancellationToken Token;
            public string DatasetName;
            public MassiveArchiveCohort Cohort;
            public string Label;
            public bool UseCache;
            public string Key;
            public long ByteCount;
            public SemaphoreSlim Throttle;
            public LoadOptions Source;
            public Dictionary<DateTime, MassiveArchiveObject> ObjectsByDay;
            public SemaphoreSlim ReadGate;
            public SemaphoreSlim WriteGate;
            public bool Paused;
            public Queue<Task<MassiveFilteredSourceReceipt>> PendingReceipts;
            public long TotalBytes;
            public string[] Symbols;
            public int Processed;
            public int Limit;
            public DateTime[] Days;
            public Func<MassiveArchiveSecurityWindow, bool> WindowFilter;
            public Func<MassiveProviderUnavailableInterval, bool> UnavailableFilter;
            public Func<MassiveProviderUnavailableInterval, string> UnavailableLabel;

            internal MassiveArchiveSecurityWindow CreateWindow(string symbol)
            {
                // The window runs from midnight of LastAvailableUtc's day to midnight after
                // CutoffUtc's day, so a cutoff at 15:30 still includes that whole day.
                return new MassiveArchiveSecurityWindow(
                    symbol,
                    LastAvailableUtc.Date,
                    CutoffUtc.Date.AddDays(1d),
                    Resources.Messages.Kj() + symbol,
                    Resources.Messages.bi(),
                    null);
            }

            /// <summary>
            /// The comparison is strict, so an object exactly as large as LargestSourceObjectBytes
            /// is not oversized.
            /// </summary>
            internal bool IsOversized(MassiveArchiveObject archiveObject)
            {
                return archiveObject.StoredBytes > CapacityPlan.LargestSourceObjectBytes;
            }
        }
    }
}
