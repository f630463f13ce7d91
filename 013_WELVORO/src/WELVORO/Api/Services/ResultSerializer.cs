/*
 * Reads finished backtest results back from per-job folders on disk and checks them before
 * returning them. The load methods first probe the folder, a terminal record and the SQLite result
 * database. A job with a recorded terminal failure yields null instead of an exception, while
 * missing or inconsistent stored data throws InvalidDataException. A history entry parsed with the
 * source-generated HeaderOptions is cross-checked against the full or header result through
 * VerifyHistoryMatches. Every Task is already completed when returned, because all file and
 * database work runs synchronously. BuildIndicatorSeries slices the stored indicator overlay to a
 * bar page, trimming series at page edges that share a timestamp with neighbouring bars.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using WELVORO.Api.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace WELVORO.Api.Services
{
    /// <summary>
    /// Handles serialization and persistence of backtest results to volume storage.
    /// </summary>
    public sealed partial class ResultSerializer
    {
        private const int LargeBufferSize = 2048;
        private const int SmallBufferSize = 1024;
        public const int MaxLedgerPageSize = 5000;

        /// <summary>
        /// Selects the ledger chunks of one kind that overlap a requested window, ordered by
        /// start_offset. A chunk must start at or after $first_chunk_start and before $page_end,
        /// and must end past $skip (start_offset + item_count &gt; $skip), which drops chunks lying
        /// wholly before the skip point. Example: 1000-item chunks, first_chunk_start 2000, skip
        /// 2500, page_end 3500 gives the chunks at 2000 (ends at 3000 &gt; 2500) and 3000.
        /// </summary>
        internal const string LedgerPageSql = """
SELECT chunk_index, start_offset, item_count, json_gz
FROM result_ledger_chunks
WHERE kind = $kind
  AND start_offset >= $first_chunk_start
  AND start_offset < $page_end
  AND start_offset + item_count > $skip
ORDER BY start_offset;
""";
        private const string ResultDatabaseFileName = "result.sqlite";
        private const string SummaryFileName = "summary.json";
        private const string TerminalFileName = "terminal.json";
        private readonly string rootFolder;
        private readonly ILogger<ResultSerializer> logger;

        /// <summary>
        /// Property names match case-insensitively on read, null members are omitted on write, and
        /// enums are written as strings. The relaxed encoder leaves HTML-sensitive and non-ASCII
        /// characters unescaped, so output must not be embedded raw into HTML.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 512,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Same settings as DefaultOptions, but types are resolved through
        /// WelvoroHostJsonContext.Default, so only types known to that context can be read with
        /// these options.
        /// </summary>
        private static readonly JsonSerializerOptions HeaderOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 512,
            TypeInfoResolver = WelvoroJsonSerializerContext.Default,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Holds eight BacktestResultResponse member names, written with nameof so a property
        /// rename keeps the set in step; lookups are ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> LightweightOverviewChartSourceMembers = new(StringComparer.Ordinal)
        {
            nameof(BacktestResultResponse.Bars),
            nameof(BacktestResultResponse.Trades),
            nameof(BacktestResultResponse.CompactTrades),
            nameof(BacktestResultResponse.Orders),
            nameof(BacktestResultResponse.Statistics),
            nameof(BacktestResultResponse.ChartDrawings),
            nameof(BacktestResultResponse.ChartIndicators),
            nameof(BacktestResultResponse.RunManifest),
        };
        /// <summary>
        /// Holds the names of 22 BacktestResultResponse members: aggregate counters, cost totals,
        /// diagnostics and the sharding plan. The set matches them ordinally.
        /// </summary>
        private static readonly HashSet<string> LightweightTickOverviewRetainedMembers = new(StringComparer.Ordinal)
        {
            nameof(BacktestResultResponse.CompactPayloadVersion),
            nameof(BacktestResultResponse.DailyStatistics),
            nameof(BacktestResultResponse.ShardingPlan),
            nameof(BacktestResultResponse.PartialFillTotal),
            nameof(BacktestResultResponse.PartialFillRecommended),
            nameof(BacktestResultResponse.PartialFillNotUsed),
            nameof(BacktestResultResponse.PartialFillInsufficientLiquidity),
            nameof(BacktestResultResponse.PartialFillsExecuted),
            nameof(BacktestResultResponse.LimitOrdersTotal),
            nameof(BacktestResultResponse.LimitOrdersFilled),
            nameof(BacktestResultResponse.LimitOrdersExpired),
            nameof(BacktestResultResponse.LimitOrdersCancelled),
            nameof(BacktestResultResponse.LimitOrdersWouldBeat),
            nameof(BacktestResultResponse.SpreadCostTotal),
            nameof(BacktestResultResponse.SlippageCostTotal),
            nameof(BacktestResultResponse.MarketImpactTotal),
            nameof(BacktestResultResponse.TradabilityCostTotal),
            nameof(BacktestResultResponse.FundingCostsTotal),
            nameof(BacktestResultResponse.AffiliateCashRebatesTotal),
            nameof(BacktestResultResponse.ProductManagementTerminatorFees),
            nameof(BacktestResultResponse.Diagnostics),
            nameof(BacktestResultResponse.InstrumentRoutingDiagnostics),
        };
        /// <summary>
        /// These three static readonly fields have no initializer, so a static constructor of this
        /// class is the only place they can be assigned; until then they are null.
        /// </summary>
        private static readonly HashSet<string> HeaderRetainedMembers;
        private static readonly HashSet<string>[] RetainedMemberSets;
        private static readonly JsonSerializerOptions ArtifactOptions;

        public const string BacktestArtifactSha256Header = "X-WELVORO-Artifact-Sha256";
        private const string RemoteImportDatabaseFileName = "result.remote-import.sqlite";

        /// <summary>
        /// Slices the stored chart overlay for the visible bar page. Where the bars next to the
        /// page share a timestamp with its first or last bar, the series are trimmed at that edge.
        /// </summary>
        internal IReadOnlyList<ChartIndicatorSeriesDto> BuildIndicatorSeries(
            string folderPath,
            string jobId,
            string timeframe,
            IReadOnlyList<BarDto> visibleBars,
            int globalStart,
            int pageSize,
            int? totalBarCount = null)
        {
            // The cursor bundles the page state that RegisterBoundary, TimestampAt and TrimSeries
            // read later.
            var cursor = new PageCursor
            {
                TotalBarCount = totalBarCount,
                Bars = visibleBars,
                GlobalStart = globalStart,
                Owner = this,
                FolderPath = folderPath,
                JobId = jobId,
                Timeframe = timeframe,
            };
            // With totalBarCount given, visibleBars is taken to be the page already; without it,
            // visibleBars is the full list and the page is cut out of it. Example: 10 bars,
            // globalStart 4, pageSize 3 gives bars 4 to 6.
            cursor.PageBars = cursor.TotalBarCount.HasValue
                ? cursor.Bars
                : cursor.Bars.Skip(cursor.GlobalStart).Take(pageSize).ToList();
            if (cursor.PageBars.Count == 0)
                return Array.Empty<ChartIndicatorSeriesDto>();

            // The first and last page timestamps bound the window that is read from the stored
            // overlay.
            var anchorStart = cursor.PageBars[0].Timestamp;
            var anchorEnd = cursor.PageBars[^1].Timestamp;

            var indicators = LoadStoredChartIndicators(cursor.FolderPath, cursor.JobId, cursor.Timeframe, anchorStart, anchorEnd)
                ?? Array.Empty<ChartIndicatorSeriesDto>();
            if (indicators.Count == 0)
                return indicators;

            // When the caller supplied only the page, trimming is done only for tick timeframes;
            // other timeframes return the loaded series as they are.
            if (cursor.TotalBarCount.HasValue && !WELVORO.Core.Models.Timeframe.Parse(cursor.Timeframe).IsTick)
                return indicators;

            // EndIndex is exclusive. In the 10-bar example, EndIndex is 7 and TotalCount is 10.
            cursor.EndIndex = cursor.GlobalStart + cursor.PageBars.Count;
            cursor.TotalCount = cursor.TotalBarCount ?? cursor.Bars.Count;
            // The start edge is shared when the bar just before the page has the same timestamp as
            // the first page bar. The end edge is shared when the bar just after the page has the
            // same timestamp as the last page bar. A page at index 0 or reaching the last bar has
            // no neighbour on that side.
            var sharesStart = cursor.GlobalStart > 0 && cursor.TimestampAt(cursor.GlobalStart - 1) == anchorStart;
            var sharesEnd = cursor.EndIndex < cursor.TotalCount && cursor.TimestampAt(cursor.EndIndex) == anchorEnd;
            if (!sharesStart && !sharesEnd)
                return indicators;

            cursor.BoundaryOccurrences = new Dictionary<DateTime, (int, int, int)>();
            if (sharesStart)
                cursor.RegisterBoundary(anchorStart);
            // If every page bar has the same timestamp, anchorStart equals anchorEnd. The
            // ContainsKey check then stops that timestamp from being registered a second time
            // after the start edge registered it.
            if (sharesEnd && !cursor.BoundaryOccurrences.ContainsKey(anchorEnd))
                cursor.RegisterBoundary(anchorEnd);

            return indicators.Select(cursor.TrimSeries).ToList();
        }

        public Task<BacktestResultResponse?> LoadResultAsync(string jobId)
        {
            var folderPath = GetJobFolder(jobId);
            var databasePath = GetResultDatabasePath(folderPath);
            // Path.Combine does not touch the disk, so building the paths before the existence
            // checks has no side effects.
            var terminalPath = Path.Combine(folderPath, Localization.Messages.GA());

            if (!Directory.Exists(folderPath))
                return Task.FromResult<BacktestResultResponse?>(null);

            // A folder without the terminal file is treated as a job with no result yet, not as an
            // error.
            if (!File.Exists(terminalPath))
                return Task.FromResult<BacktestResultResponse?>(null);

            // A recorded failure takes precedence over the database check, so a failed job returns
            // null even though it has no result database.
            if (TryReadTerminalFailure(terminalPath, jobId, out var terminalFailure))
            {
                ReportTerminalFailure(terminalFailure);
                return Task.FromResult<BacktestResultResponse?>(null);
            }
            // Once the terminal file exists and records no failure, the result database must
            // exist; its absence means the stored result is corrupt.
            if (!File.Exists(databasePath))
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEs());

            // The history entry is parsed and validated before the full result is loaded, so a bad
            // terminal record fails before the database is read.
            var summary = ReadHistoryEntry(terminalPath, jobId);
            var detailed = LoadFullResult(jobId)
                ?? throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BET());
            VerifyHistoryMatches(summary, detailed);
            return Task.FromResult<BacktestResultResponse?>(detailed);
        }

        /// <summary>
        /// Loads the stored result header and verifies it against the job's history entry.
        /// </summary>
        public Task<BacktestResultHeaderResponse?> LoadResultHeaderAsync(string jobId)
        {
            // A null history entry means no result to serve, so the header load stops before it
            // reads the artifact.
            var summary = LoadHistoryEntry(jobId);
            if (summary is null)
                return Task.FromResult<BacktestResultHeaderResponse?>(null);

            var canonical = ReadArtifact<BacktestResultResponse>(jobId, Localization.Messages.Gc())
                ?? throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BET());

            var trades = canonical.Trades;
            // The stored header artifact must carry Trades and Orders as present but empty lists;
            // a null or non-empty list is rejected as corrupt. The real counts come from
            // ReadJobCounts instead.
            if (trades is null || trades.Count != 0)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEt());
            var orders = canonical.Orders;
            if (orders is null || orders.Count != 0)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEt());

            // The header comes from the canonical artifact, so unlike a history entry it also
            // passes the fill-style defaults from its run manifest.
            ValidateBacktestRequest(
                canonical.Instruments,
                canonical.PrimaryInstrumentId,
                canonical.ExecutionAccounts,
                canonical.MarginSchedules,
                canonical.PortfolioReportingCurrency,
                canonical.CurrencyConversionRoutes,
                canonical.RunManifest?.Request?.FillStyleDefaults);
            MaterializeChartIndicatorsFromManifest(canonical);

            // Indicators are materialized before verification and viewport stripping, so the
            // checks see the complete header.
            VerifyHistoryMatches(summary, canonical);
            StripOutOfViewportWorkspaceData(canonical);
            (var tradeCount, var orderCount) = ReadJobCounts(jobId);
            return Task.FromResult<BacktestResultHeaderResponse?>(new BacktestResultHeaderResponse
            {
                Header = canonical,
                TradeCount = tradeCount,
                OrderCount = orderCount,
            });
        }

        public Task<BacktestHistoryEntry?> LoadHistoryAsync(string jobId)
        {
            var folderPath = GetJobFolder(jobId);

            if (!Directory.Exists(folderPath))
                return Task.FromResult<BacktestHistoryEntry?>(null);

            var terminalPath = Path.Combine(folderPath, Localization.Messages.GA());
            // The terminal record takes priority; the summary file is read only when no terminal
            // file exists.
            if (File.Exists(terminalPath))
            {
                if (TryReadTerminalFailure(terminalPath, jobId, out var terminalFailure))
                {
                    ReportTerminalFailure(terminalFailure);
                    return Task.FromResult<BacktestHistoryEntry?>(null);
                }
                // As in LoadResultAsync, a non-failed terminal record requires the result database
                // to exist.
                if (!File.Exists(GetResultDatabasePath(folderPath)))
                    throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEs());
                return Task.FromResult<BacktestHistoryEntry?>(ReadHistoryEntry(terminalPath, jobId));
            }

            var summaryPath = Path.Combine(folderPath, Localization.Messages.Ga());
            if (!File.Exists(summaryPath))
                return Task.FromResult<BacktestHistoryEntry?>(null);
            return Task.FromResult<BacktestHistoryEntry?>(ReadSummaryHistoryEntry(summaryPath, jobId));
        }

        private static BacktestHistoryEntry ReadHistoryEntry(string path, string jobId)
        {
            var json = File.ReadAllText(path);
            BacktestHistoryEntry history;
            try
            {
                // A null deserialization and a JsonException end in the same message; the
                // JsonException is kept as the inner exception.
                history = WelvoroJsonSerializer.Deserialize<BacktestHistoryEntry>(json, HeaderOptions)
                    ?? throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEU());
            }
            catch (JsonException error)
            {
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEU(), error);
            }

            // The id must match exactly and with ordinal case, so an entry copied from another
            // job's folder is rejected.
            if (!string.Equals(history.Id, jobId, StringComparison.Ordinal))
                throw new InvalidDataException(Localization.Messages.BEu() + history.Id + Localization.Messages.gz() + jobId + Localization.Messages.CL());
            // Only the exact name of BacktestJobStatus.Completed passes; a valid entry in any
            // other status is an error here.
            if (!string.Equals(history.Status, BacktestJobStatus.Completed.ToString(), StringComparison.Ordinal))
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEV());
            // CompletedAt must be present and of UTC kind; Local or Unspecified kinds are
            // rejected.
            if (history.CompletedAt is not { } completedAt || completedAt.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BEV());
            // History entries carry no fill-style defaults, so null is passed for them.
            ValidateBacktestRequest(
                history.Instruments,
                history.PrimaryInstrumentId,
                history.ExecutionAccounts,
                history.MarginSchedules,
                history.PortfolioReportingCurrency,
                history.CurrencyConversionRoutes,
                null);
            ValidateCompletedEntry(history, jobId);
            return history;
        }

        private static void ValidateRequestMatch(BacktestHistoryEntry history, BacktestRequest request, string label)
        {
            // Every request field recorded in the history must equal the request: strings compared
            // ordinally, dates by value, and collections through SchemaEquals. Any one mismatch
            // throws, and the message names the given label.
            if (!string.Equals(history.Algorithm, request.Algorithm, StringComparison.Ordinal) ||
                history.BacktestEndDate != request.EndDate ||
                !SchemaEquals(history.Instruments, request.Instruments) ||
                !string.Equals(history.PrimaryInstrumentId, request.PrimaryInstrumentId, StringComparison.Ordinal) ||
                !SchemaEquals(history.ExecutionAccounts, request.ExecutionAccounts) ||
                !SchemaEquals(history.MarginSchedules, request.MarginSchedules) ||
                !string.Equals(history.PortfolioReportingCurrency, request.PortfolioReportingCurrency, StringComparison.Ordinal) ||
                !SchemaEquals(history.CurrencyConversionRoutes, request.CurrencyConversionRoutes) ||
                history.BacktestStartDate != request.StartDate)
            {
                throw new InvalidDataException(Localization.Messages.dI() + label + Localization.Messages.Bea());
            }
        }

        /// <summary>
        /// Validates a history entry for a job that ended without a stored result.
        /// </summary>
        private static void ValidateHistoryEntry(BacktestHistoryEntry entry, string jobId)
        {
            if (!string.Equals(entry.Id, jobId, StringComparison.Ordinal))
            {
                throw new InvalidDataException(Localization.Messages.BeB() + entry.Id + Localization.Messages.gz() + jobId + Localization.Messages.CL());
            }

            var status = entry.Status;
            // String == in C# compares ordinally, so the status must match one of the two terminal
            // values exactly.
            var isTerminal = status == Localization.Messages.Hf() || status == Localization.Messages.eR();
            if (!isTerminal)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.Beb());

            // Both timestamps must be UTC; a missing CompletedAt also fails.
            if (entry.StartedAt.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.Beb());
            if (entry.CompletedAt is not { } completedAt || completedAt.Kind != DateTimeKind.Utc)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.Beb());

            // An entry with the Hf() status must carry a non-blank Error text; whitespace alone
            // does not count.
            if (string.Equals(entry.Status, Localization.Messages.Hf(), StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(entry.Error))
            {
                throw new InvalidDataException(Localization.Messages.BeC() + jobId + Localization.Messages.Bec());
            }

            // A job without a stored result must record neither an artifact length nor an artifact
            // hash; either one present is inconsistent.
            if (entry.ArtifactStoreLength.HasValue || entry.ArtifactStoreSha256 != null)
                throw new InvalidDataException(Localization.Messages.dI() + jobId + Localization.Messages.BeD());

            // The request fields are validated last, after the identity, status and timestamp
            // checks.
            ValidateBacktestRequest(
                entry.Instruments,
                entry.PrimaryInstrumentId,
                entry.ExecutionAccounts,
                entry.MarginSchedules,
                entry.PortfolioReportingCurrency,
                entry.CurrencyConversionRoutes,
                null);
        }
    }
}
