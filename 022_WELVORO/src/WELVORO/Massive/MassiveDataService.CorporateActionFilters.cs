/*
 * Nested helper classes of the partial MassiveDataService, each holding captured state in public
 * fields and exposing instance methods that run as callbacks or predicates. They cover checking
 * quote ticks against archive slices, matching archive date ranges to a job window, writing a
 * gzip-compressed JSON universe snapshot, testing corporate actions against cutoff and coverage
 * dates, pairing keys with storage volumes, and deciding which directories to exclude.
 * DownloadContext is shared by concurrent per-symbol downloads, which update its counters and
 * error map atomically. ProgressReporter reads that same context to emit per-day progress for one
 * symbol.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Massive.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    private sealed class QuoteSinkState
    {
        public IReadOnlyDictionary<string, ArchiveSlice[]> SegmentsBySymbol;

        /// <summary>
        /// Exits early when the symbol has no slices, has only one, or DelegateCache reports
        /// coverage rows for every slice. Only then are ticks with a SIP timestamp checked against
        /// the slices; ticks without one are skipped.
        /// </summary>
        internal void WriteQuoteTicks(string symbol, IReadOnlyList<MassiveQuoteTick> ticks)
        {
            if (!SegmentsBySymbol.TryGetValue(symbol, out var scopes))
                return;
            if (scopes.Length <= 1)
                return;
            if (scopes.All(DelegateCache.Instance.HasCoverageRows))
                return;

            foreach (var tick in ticks)
            {
                if (tick.SipTimestampNanoseconds is long sipTimestamp)
                    IsTimestampInScopes(scopes, sipTimestamp);
            }
        }
    }

    private sealed class ManifestSlot
    {
        public string Symbol;
    }

    private sealed class ArchiveJob
    {
        public ArchiveSlice Window;
        public ManifestSlot Criteria;

        /// <summary>
        /// A range matches only if it has the same symbol, a null or equal security identity, and
        /// fully spans the window. Example: a window from day 5 to day 10 matches a range from day
        /// 1 to day 10, but not one starting on day 6 or ending on day 9.
        /// </summary>
        internal bool Matches(Archive.SecurityDateRange range)
        {
            if (range.Symbol != Criteria.Symbol)
                return false;
            if (range.SecurityIdentity != null && range.SecurityIdentity != Window.SecurityIdentity)
                return false;
            if (range.FromUtc > Window.From)
                return false;
            return range.ToUtc >= Window.To;
        }
    }

    private sealed class SnapshotWriter
    {
        public MassiveUniverseSnapshot Snapshot;

        internal async Task WriteSnapshotAsync(Stream destination, CancellationToken cancellationToken)
        {
            // leaveOpen keeps the caller's stream usable afterwards, and disposing the gzip stream
            // at the end of the method flushes the compressed trailer before the task completes.
            await using var gzip = new GZipStream(destination, CompressionLevel.SmallestSize, leaveOpen: true);
            // Passing null options serializes with the default JsonSerializer settings.
            await JsonSerializer.SerializeAsync(gzip, Snapshot, (JsonSerializerOptions?)null, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private sealed class CorporateActionFilter
    {
        public DateOnly CutoffDate;
        public MassiveCorporateActionsSnapshot CorporateActions;

        /// <summary>
        /// Inclusive: a split executed on the cutoff day itself counts as executed.
        /// </summary>
        internal bool IsSplitExecutedBy(MassiveSplitRecord split)
        {
            return split.ExecutionDate <= CutoffDate;
        }

        internal bool IsDividendExDateBy(MassiveDividendRecord dividend)
        {
            return dividend.ExDividendDate <= CutoffDate;
        }

        /// <summary>
        /// Returns false for a null split or when no coverage start is set. Otherwise the test is
        /// strict, so a split executed on the coverage start day itself is not reported as covered,
        /// while one a day earlier is.
        /// </summary>
        internal bool IsSplitCoveredByCutoff(MassiveSplitRecord split)
        {
            if (split is null)
                return false;
            var coveredFrom = CorporateActions.SplitsCoveredFrom;
            if (!coveredFrom.HasValue)
                return false;
            return split.ExecutionDate < coveredFrom.GetValueOrDefault();
        }

        /// <summary>
        /// Follows the same rules as the split check, using the ex-dividend date and the dividend
        /// coverage start.
        /// </summary>
        internal bool IsDividendCoveredByCutoff(MassiveDividendRecord dividend)
        {
            if (dividend is null)
                return false;
            var coveredFrom = CorporateActions.DividendsCoveredFrom;
            if (!coveredFrom.HasValue)
                return false;
            return dividend.ExDividendDate < coveredFrom.GetValueOrDefault();
        }
    }

    private sealed class FilterClosure
    {
        public Func<string, StorageVolume> VolumeResolver;

        /// <summary>
        /// Calls the resolver once per entry with the entry's key and returns the key and flag pair
        /// unchanged alongside the result.
        /// </summary>
        internal (string, (bool, bool), StorageVolume) ToVolumeEntry(KeyValuePair<string, (bool, bool)> entry)
        {
            return (entry.Key, entry.Value, VolumeResolver(entry.Key));
        }
    }

    private sealed class DirectoryExclusion
    {
        public HashSet<string> ExcludedNames;

        /// <summary>
        /// Checks run in order. A missing directory is never excluded, and a reparse point is
        /// excluded on every OS. On Windows nothing else is excluded. Elsewhere a null name set
        /// excludes every directory; otherwise only listed names are excluded, with matching set by
        /// the set's comparer.
        /// </summary>
        internal bool IsExcluded(DirectoryInfo directory)
        {
            if (!directory.Exists)
                return false;
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
            if (OperatingSystem.IsWindows())
                return false;
            if (ExcludedNames == null)
                return true;
            return ExcludedNames.Contains(directory.Name);
        }
    }

    private sealed class DownloadContext
    {
        public MassiveDataService Service;
        public MassiveDownloadRequest Request;
        public List<string> Symbols;
        public Action<MassiveDownloadProgressEvent> OnProgress;
        public long BarsDownloaded;
        public int CompletedSymbols;
        public ConcurrentDictionary<string, string> Errors;

        /// <summary>
        /// Runs concurrently for many tickers, so the shared counters change only through
        /// Interlocked. A failed symbol is not counted as completed. A cancellation is caught and
        /// recorded like other errors unless this token requested it, in which case it propagates.
        /// </summary>
        internal async ValueTask DownloadSymbolAsync(string ticker, CancellationToken cancellationToken)
        {
            var symbol = TradingVenueSymbolResolver.ResolveForDataFeed(ticker, Resources.Messages.bg());
            try
            {
                var bars = await Service.DownloadTicksAsync(symbol, Request, null, cancellationToken)
                    .ConfigureAwait(false);
                // Only positive counts are added, so zero or negative results leave the total
                // unchanged.
                if (bars > 0L)
                    Interlocked.Add(ref BarsDownloaded, bars);

                var completed = Interlocked.Increment(ref CompletedSymbols);
                // Reports on every 50th completion (50, 100, …), counted across all workers, not
                // on each symbol.
                if (completed % 50 == 0)
                {
                    Service.RaiseProgress(new MassiveDownloadProgressEvent
                    {
                        Symbol = symbol.Ticker,
                        Resolution = Request.Resolution,
                        CompletedSymbols = completed,
                        TotalSymbols = Symbols.Count,
                        BarsDownloaded = Interlocked.Read(in BarsDownloaded)
                    }, OnProgress);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Keyed by ticker, so a later failure for the same ticker overwrites the earlier
                // message.
                Errors[symbol.Ticker] = ex.Message;
                Service.logger?.LogError(ex, Resources.Messages.LS(), symbol);
            }
        }
    }

    private sealed class ProgressReporter
    {
        public Symbol TargetSymbol;
        public int CompletedSymbolCount;
        public long BarsBefore;
        public DownloadContext Context;

        /// <summary>
        /// The reported total is the bars counted before this symbol plus the symbol's running
        /// count, e.g. 1,000 earlier plus 250 so far gives 1,250. The completed-symbol count stays
        /// fixed at the value set when the reporter was created.
        /// </summary>
        internal void ReportProgress(DayDownloadProgress progress)
        {
            Context.Service.RaiseProgress(new MassiveDownloadProgressEvent
            {
                Symbol = TargetSymbol.Ticker,
                Resolution = Context.Request.Resolution,
                CompletedSymbols = CompletedSymbolCount,
                TotalSymbols = Context.Symbols.Count,
                BarsDownloaded = BarsBefore + progress.SymbolBarsDownloaded,
                CompletedPeriods = progress.CompletedDays,
                TotalPeriods = progress.TotalDays,
                CurrentPeriod = progress.CurrentDayUtc.ToString(Resources.Messages.W(), CultureInfo.InvariantCulture)
            }, Context.OnProgress);
        }
    }
}
