/*
 * Checks each requested instrument's bar file against the run's window and downloads missing
 * sessions where it can, so a backtest starts with as much data as the feeds provide. PrepareAsync
 * walks the instruments in order, building each file's HistoryRequest with BuildRow and measuring
 * coverage; only instruments with gaps go through FillGapsAsync, which picks a feed, downloads
 * each gap and measures again. A PeriodicStatusReporter is shared through one run, carrying the
 * per-instrument results, skipped ids and the bar total that the final status summarises.
 * Instruments whose gaps remain become warnings in the result rather than errors.
 */
using System.Diagnostics;
using System.Globalization;
using App.Datafeeds;
using Backtesting;
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

/// <summary>
/// The preparation's run: for each instrument, the coverage of its data file over the run's
/// window; where sessions are missing, the first feed that serves the file downloads them, and
/// the file is measured again. Progress goes to the caller's callback, throttled.
/// </summary>
public sealed partial class RunDataPreparationService
{
    internal RunDataPreparationService(
        string dataRoot,
        IReadOnlyList<FeedItem> feeds,
        DataDownloader dataDownloader,
        InstrumentClientFactory instrumentClientFactory,
        SymbolPropertiesDatabase symbolPropertiesDatabase,
        ILogger<RunDataPreparationService> logger,
        Func<DateTime>? utcNow = null,
        TimeSpan? statusUpdateInterval = null)
    {
        this.dataRoot = dataRoot;
        this.feeds = feeds;
        this.dataDownloader = dataDownloader;
        this.instrumentClientFactory = instrumentClientFactory;
        this.symbolPropertiesDatabase = symbolPropertiesDatabase;
        this.logger = logger;
        // The clock is injectable so coverage checks and status timestamps can be driven from a
        // fixed time; by default it reads DateTime.UtcNow.
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Without an explicit interval, progress updates are spaced one second apart.
        this.statusUpdateInterval = statusUpdateInterval ?? TimeSpan.FromSeconds(1);
    }

    public async Task<RunDataPreparationResult> PrepareAsync(
        RunDataPreparationRequest request,
        Func<RunDataPreparationStatusDto, Task> reportStatus,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The "N" format gives 32 hex digits with no dashes; the same id tags every status and any
        // failure of this run.
        var runId = Guid.NewGuid().ToString("N");
        var reporter = new PeriodicStatusReporter(reportStatus, statusUpdateInterval, logger) { InstrumentsTotal = request.Instruments.Count };
        var warnings = new List<string>();
        try
        {
            var done = 0;
            foreach (var instrument in request.Instruments)
            {
                // Cancellation is checked once per instrument, before any work on it, so a
                // cancelled run stops between instruments as well as inside the awaited calls.
                cancellationToken.ThrowIfCancellationRequested();
                var row = BuildRow(request, instrument);
                // The false flag marks a routine progress update, while the Downloading and
                // Completed statuses pass true.
                await reporter.ReportAsync(reporter.CreateStatus(nameof(RunDataPreparationPhase.Checking), runId, row, done, reporter.InstrumentsTotal, null, null, null, NormalizeTimestamp(utcNow())), false).ConfigureAwait(false);
                // Coverage is measured over the request's window against the current clock time,
                // which FillGapsAsync refreshes before its second measurement.
                var coverage = new CoverageRequest(request.FromUtc, request.ToUtc, request.FromUtc, utcNow());
                var before = dataDownloader.QueryCoverage(row, coverage, cancellationToken);
                // An instrument with no gaps adds nothing to the reporter's results and no
                // warning; it only advances the done count.
                if (before.Gaps.Count > 0)
                {
                    var result = await FillGapsAsync(runId, row, coverage, before, reporter, cancellationToken).ConfigureAwait(false);
                    reporter.Instruments.Add(result);
                    // No feed could download for this instrument, so its id is listed as skipped;
                    // its remaining gaps still produce a warning below.
                    if (!result.CanDownload)
                        reporter.SkippedInstruments.Add(row.Id);
                    // After is null when no download was attempted, so the first measurement is
                    // the final one.
                    var after = result.After ?? before;
                    if (after.Gaps.Count > 0)
                        warnings.Add(RangeLabel(result, coverage, BuildGapSummary(before)) + DescribeInstrumentOutcome(result));
                }

                // Counts every instrument, with or without gaps, so the completed status reports
                // done equal to the total.
                done++;
            }

            var completed = reporter.CreateStatus(nameof(RunDataPreparationPhase.Completed), runId, null, done, reporter.InstrumentsTotal, BuildDownloadSummary(reporter), null, null, NormalizeTimestamp(utcNow()));
            await reporter.ReportAsync(completed, true).ConfigureAwait(false);
            return new RunDataPreparationResult(true, completed, warnings);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Any error except a cancellation raised by this run's own token is turned into a
            // failure exception for this run; a requested cancellation propagates unchanged.
            throw await CreateFailureAsync(reporter, runId, error).ConfigureAwait(false);
        }
    }

    /// <summary>Downloads the missing sessions through the first feed that serves the row.</summary>
    private async Task<InstrumentDownloadResult> FillGapsAsync(
        string runId,
        HistoryRequest row,
        CoverageRequest coverage,
        DataRequest before,
        PeriodicStatusReporter reporter,
        CancellationToken cancellationToken)
    {
        DataSourceResult? refusal = null;
        FeedItem? feed = null;
        foreach (var candidate in feeds)
        {
            var answer = candidate.Check(row);
            if (answer.IsReady)
            {
                feed = candidate;
                break;
            }

            // Answers are recorded only while no feed is ready: an Indeterminate answer fills an
            // empty slot, and a definite refusal replaces whatever came before. With feeds
            // answering Indeterminate, refused, Indeterminate, the refusal kept is the second
            // feed's.
            if (answer.Status != DataSourceResult.State.Indeterminate || refusal is null)
                refusal = answer;
        }

        // An empty status from the coverage read means no read error, so it is stored as null.
        var beforeCheck = new CoverageCheck(before, string.IsNullOrEmpty(before.Status) ? null : before.Status);
        if (feed is null || !feed.CanDownload)
        {
            var reason = feed is null
                ? refusal?.Reason ?? "No feed serves " + row.FeedId + " for " + row.Symbol.Ticker + "."
                : feed.GetName(row.FeedId) + " does not download history.";
            // Without a ready feed the result names the first configured feed and carries no
            // After, so the caller falls back to the first measurement.
            return new InstrumentDownloadResult(feed ?? feeds[0], row, new FeedAvailability(false, reason), beforeCheck, null, 0, false, null);
        }

        long bars = 0;
        string? downloadError = null;
        // A missing file counts as length -1, so a download that creates the file registers as a
        // change.
        var lengthBefore = File.Exists(row.Path) ? new FileInfo(row.Path).Length : -1;
        // Here done and total count gaps rather than instruments, starting at 0 of the gap count.
        await reporter.ReportAsync(reporter.CreateStatus(nameof(RunDataPreparationPhase.Downloading), runId, row, 0, before.Gaps.Count, null, null, null, NormalizeTimestamp(utcNow())), true).ConfigureAwait(false);
        foreach (var gap in before.Gaps)
        {
            // Each gap is fetched as one span, from its first session's start to its last
            // session's end.
            var fromUtc = gap.Sessions[0].StartUtc;
            var toUtc = gap.Sessions[^1].EndUtc;
            try
            {
                var written = await feed.DownloadAsync(row, fromUtc, toUtc, cancellationToken).ConfigureAwait(false);
                bars += written;
                // A gap that yields no bars is recorded as evidence for the feed, ticker,
                // resolution and account; this needs an account id.
                if (written == 0 && !string.IsNullOrEmpty(row.AccountId))
                    SessionCoverage.RecordEvidence(row.FeedId, row.Symbol.Ticker, row.Resolution, row.AccountId, fromUtc, toUtc);
            }
            catch (Exception error) when (error is InvalidOperationException or IOException or HttpRequestException)
            {
                downloadError = error.Message;
                break;
            }
        }

        // Bars fetched before a download error still count toward the run total.
        reporter.Bars += bars;
        var lengthAfter = File.Exists(row.Path) ? new FileInfo(row.Path).Length : -1;
        var after = dataDownloader.QueryCoverage(row, coverage with { NowUtc = utcNow() }, cancellationToken);
        // FileChanged compares file lengths only, so a rewrite that keeps the same length reads as
        // unchanged.
        return new InstrumentDownloadResult(feed, row, new FeedAvailability(true, string.Empty), beforeCheck, after, bars, lengthAfter != lengthBefore, downloadError);
    }

    /// <summary>The data file the run reads for the instrument, as the file loader names it.</summary>
    private HistoryRequest BuildRow(RunDataPreparationRequest request, BacktestInstrumentRequest instrument)
    {
        // An asset class that doesn't parse falls back to Equity, and a feed id that names no
        // Market becomes Market.Custom.
        var assetClass = Enum.TryParse<AssetClass>(instrument.AssetClass, true, out var parsedClass) ? parsedClass : AssetClass.Equity;
        // The instrument's own feed, resolution and account override the request-wide ones when
        // set; an unset resolution means minute bars.
        var feedId = string.IsNullOrWhiteSpace(instrument.DataFeedId) ? request.FeedId : instrument.DataFeedId;
        var market = Enum.TryParse<Market>(feedId, true, out var parsedMarket) ? parsedMarket : Market.Custom;
        var symbol = new Symbol(instrument.Symbol ?? instrument.Id, assetClass, market);
        var resolution = string.IsNullOrWhiteSpace(instrument.DataResolution) ? Timeframe.Minute : Timeframe.Parse(instrument.DataResolution);
        // Daily bars live in their own binary file; every other resolution shares the path from
        // GetBinaryPath.
        var path = resolution == Timeframe.Daily
            ? BinaryBarReader.GetDailyBinaryPath(dataRoot, symbol)
            : BinaryBarReader.GetBinaryPath(dataRoot, symbol);
        // The adjustment flag is true whenever the instrument names any historical adjustment
        // mode.
        return new HistoryRequest(instrument.Id, feedId, path, Path.GetFileName(path), symbol, resolution, File.Exists(path),
            "ammb", false, string.Empty, !string.IsNullOrWhiteSpace(instrument.HistoricalAdjustmentMode), string.Empty)
        {
            AccountId = string.IsNullOrWhiteSpace(instrument.DataFeedAccountId) ? request.AccountId : instrument.DataFeedAccountId,
        };
    }

    /// <summary>
    /// Gives a single yyyy-MM-dd date when both ends fall on one day, otherwise "from - to" in
    /// invariant culture.
    /// </summary>
    private static string FormatDateRange(DateOnly from, DateOnly to) =>
        from == to
            ? from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " - " + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string FormatInstrument(HistoryRequest instrument) =>
        instrument.Symbol.Ticker + " " + FormatTimeframe(instrument.Resolution, instrument.QuoteTicks);

    private static string FormatGap(DataItem gap) =>
        FormatDateRange(gap.Sessions[0].Date, gap.Sessions[^1].Date);

    /// <summary>
    /// Local and Unspecified values both go through ToUniversalTime, which treats Unspecified as
    /// local time.
    /// </summary>
    private static DateTime NormalizeTimestamp(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value.ToUniversalTime(), DateTimeKind.Utc);

    /// <summary>Whether a feed served the instrument, and why not.</summary>
    private sealed record FeedAvailability(bool CanDownload, string Reason);

    /// <summary>The coverage measured before the download, and its read error, if any.</summary>
    private sealed record CoverageCheck(DataRequest Report, string? Error);

    /// <summary>One instrument's download: its feed, the coverage before and after, and what was fetched.</summary>
    private sealed record InstrumentDownloadResult(
        FeedItem Feed,
        HistoryRequest Instrument,
        FeedAvailability Availability,
        CoverageCheck Before,
        DataRequest? After,
        long BarsDownloaded,
        bool FileChanged,
        string? DownloadError)
    {
        public bool CanDownload => Availability.CanDownload;

        /// <summary>
        /// Reports the sessions still missing after the download when it was measured, else those
        /// missing before it.
        /// </summary>
        public int MissingSessions => (After ?? Before.Report).MissingSessions;
    }

    private sealed partial class PeriodicStatusReporter(
        Func<RunDataPreparationStatusDto, Task>? callback,
        TimeSpan interval,
        ILogger logger)
    {
        private long lastReportTimestamp;

        /// <summary>
        /// Set once from the request's instrument count; the Checking and Completed statuses use it
        /// as their total.
        /// </summary>
        public int InstrumentsTotal { get; init; }

        /// <summary>
        /// Holds only instruments that had gaps, in the order they were checked.
        /// </summary>
        public List<InstrumentDownloadResult> Instruments { get; } = [];

        public List<string> SkippedInstruments { get; } = [];

        /// <summary>
        /// Summed over all instruments of the run, including those whose download stopped on an
        /// error.
        /// </summary>
        public long Bars { get; set; }

        /// <summary>A status in the named phase; the message, when given, is the first of the three texts.</summary>
        public RunDataPreparationStatusDto CreateStatus(
            string phase,
            string runId,
            HistoryRequest? instrument,
            int done,
            int total,
            string? message,
            string? detail,
            string? error,
            DateTime atUtc) => new()
        {
            Phase = Enum.TryParse<RunDataPreparationPhase>(phase, true, out var parsed) ? parsed : RunDataPreparationPhase.Failed,
            Message = message ?? error ?? detail ?? (instrument is null ? null : FormatInstrument(instrument) + " (" + done + "/" + total + ")"),
        };
    }
}

/// <summary>A failed preparation; its status is the last one reported.</summary>
public sealed class RunDataPreparationException(string runId, RunDataPreparationStatusDto status, Exception innerException)
    : Exception("Data preparation " + runId + " failed: " + innerException.Message, innerException)
{
    /// <summary>
    /// The same id that this run's reported statuses carry; the message also carries it together
    /// with the inner error's message.
    /// </summary>
    public string RunId { get; } = runId;

    public RunDataPreparationStatusDto Status { get; } = status;
}
