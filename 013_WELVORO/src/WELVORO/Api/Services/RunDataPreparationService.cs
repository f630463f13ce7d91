/*
 * Builds the readable labels, summaries and failure statuses for preparing instrument data before
 * a run, with all wording taken from the provider catalog's resource strings. Formatting helpers
 * turn timeframes, per-instrument download results, gap reports and the reporter's running totals
 * into text. CreateFailureAsync builds a failure status, forces it out through the reporter, logs
 * the run id and wraps everything in an exception for the caller to throw. The nested reporter
 * drops updates that arrive sooner than its interval unless they are forced, and it logs a failing
 * callback instead of passing the exception on.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Core;
using WELVORO.Core.Models;
using WELVORO.Core.Services;
using WELVORO.Data;
using WELVORO.Optimization;
using WELVORO.Platform;
using WELVORO.Simulation;
using App.Datafeeds;
using Backtesting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WalkForwardAudit;

namespace WELVORO.Api.Services;

public sealed partial class RunDataPreparationService : IRunDataPreparation
{
    internal const int DefaultBatchSize = 20;
    /// <summary>
    /// Caps how many gaps BuildGapSummary lists by name; with 5 gaps, 3 are shown and the other 2
    /// are reported as a count.
    /// </summary>
    internal const int MaxGapsShown = 3;

    private readonly string dataRoot;
    private readonly IReadOnlyList<FeedItem> feeds;
    private readonly DataDownloader dataDownloader;
    private readonly InstrumentClientFactory instrumentClientFactory;
    private readonly SymbolPropertiesDatabase symbolPropertiesDatabase;
    private readonly ILogger logger;
    /// <summary>
    /// Injected clock, used here to timestamp the failure status.
    /// </summary>
    private readonly Func<DateTime> utcNow;
    private readonly TimeSpan statusUpdateInterval;

    internal static string FormatTimeframe(Timeframe timeframe, bool quoteTicks)
    {
        // Quote ticks override the timeframe entirely. Otherwise the switch guards run in order,
        // so Daily is matched before the unit cases; for example, a 15-minute timeframe gives
        // "15min".
        if (quoteTicks) return Resources.ProviderCatalog.QuoteTicksTimeframe();
        return timeframe.Unit switch
        {
            _ when timeframe == Timeframe.Daily => "d",
            _ when timeframe.IsTick => "tick",
            Timeframe.TimeframeUnit.Second => $"{timeframe.Value}s",
            Timeframe.TimeframeUnit.Minute => $"{timeframe.Value}min",
            Timeframe.TimeframeUnit.Hour => $"{timeframe.Value}h",
            _ => timeframe.ToString(),
        };
    }

    /// <summary>
    /// Picks one message by precedence: a download error first, then the reason the instrument
    /// could not be downloaded, then the count of bars downloaded, and finally the feed and
    /// instrument.
    /// </summary>
    private static string DescribeInstrumentOutcome(InstrumentDownloadResult result)
    {
        if (result.DownloadError is not null) return result.DownloadError;
        if (!result.Availability.CanDownload)
        {
            // An error recorded before this attempt is appended to the unavailability reason so it
            // is not lost.
            var previousError = result.Before.Error;
            return previousError is null
                ? result.Availability.Reason
                : result.Availability.Reason + Resources.ProviderCatalog.PreviousErrorOpen() + previousError + Resources.ProviderCatalog.PreviousErrorClose();
        }

        var feedName = result.Feed.GetName(result.Instrument.FeedId);
        // Bars were fetched but the file did not change. N0 here uses the current culture, so
        // 12345 may print as "12,345".
        if (result.BarsDownloaded > 0 && !result.FileChanged)
        {
            return $"{feedName}{Resources.ProviderCatalog.BarsDownloadedOpen()}{result.BarsDownloaded:N0}{Resources.ProviderCatalog.BarsDownloadedClose()}";
        }

        return feedName + Resources.ProviderCatalog.InstrumentOpen() + FormatInstrument(result.Instrument) + Resources.ProviderCatalog.InstrumentClose();
    }

    private static string RangeLabel(InstrumentDownloadResult result, CoverageRequest request, string before)
    {
        // Run start and end are truncated to dates, so time of day never appears in the label.
        var range = FormatDateRange(DateOnly.FromDateTime(request.RunStartUtc), DateOnly.FromDateTime(request.ToUtc));
        // The marker is added only when the instrument was skipped as not downloadable, not when
        // its download failed.
        var marker = result.DownloadError is null && !result.Availability.CanDownload
            ? Resources.ProviderCatalog.NotDownloadableMarker()
            : string.Empty;
        return $"{Resources.ProviderCatalog.RangeLabelOpen()}{result.Instrument.Symbol.Ticker}{Resources.ProviderCatalog.WordSeparator()}{FormatTimeframe(result.Instrument.Resolution, result.Instrument.QuoteTicks)}{Resources.ProviderCatalog.RangeLabelRangeOpen()}{range}{Resources.ProviderCatalog.RangeLabelRangeClose()}{before}{Resources.ProviderCatalog.RangeLabelClose()}{marker}";
    }

    private static string BuildGapSummary(DataRequest report)
    {
        var gaps = report.Gaps
            .Take(MaxGapsShown)
            .Select(FormatGap)
            .ToList();
        var text = string.Join(Resources.ProviderCatalog.ListSeparator(), gaps);
        // For example, 5 gaps give 3 listed and remaining 2, which takes the plural suffix.
        var remaining = report.Gaps.Count - gaps.Count;
        if (remaining > 0)
        {
            // Invariant culture keeps the counts free of culture-specific digit grouping.
            text += string.Create(
                CultureInfo.InvariantCulture,
                $"{Resources.ProviderCatalog.MoreGapsOpen()}{remaining}{Resources.ProviderCatalog.MoreGapsNoun()}{(remaining == 1 ? string.Empty : Resources.ProviderCatalog.PluralSuffix())}");
        }

        var missing = report.MissingSessions;
        // The singular or plural gap phrase depends on the total number of gaps, not on how many
        // are listed.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{text}{Resources.ProviderCatalog.SummarySeparator()}{missing}{Resources.ProviderCatalog.MissingSessionNoun()}{(missing == 1 ? string.Empty : Resources.ProviderCatalog.PluralSuffix())}{Resources.ProviderCatalog.GapCountOpen()}{(report.Gaps.Count == 1 ? Resources.ProviderCatalog.SingleGap() : Resources.ProviderCatalog.MultipleGaps())}{Resources.ProviderCatalog.GapSummaryClose()}");
    }

    /// <summary>
    /// The first matching case wins: skipped instruments, then prepared instruments, then filled
    /// sessions, else nothing to prepare.
    /// </summary>
    private static string BuildDownloadSummary(PeriodicStatusReporter reporter)
    {
        var skipped = reporter.SkippedInstruments.Count;
        if (skipped > 0)
        {
            return $"{Resources.ProviderCatalog.SkippedOpen()}{skipped}{Resources.ProviderCatalog.SkippedNoun()}{(skipped == 1 ? string.Empty : Resources.ProviderCatalog.PluralSuffix())}{Resources.ProviderCatalog.SkippedClose()}";
        }

        // Only instruments that could be downloaded and had no error count as prepared, while the
        // total counts every instrument.
        var downloaded = reporter.Instruments.Count(static i => i.CanDownload && i.DownloadError is null);
        if (downloaded > 0)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{Resources.ProviderCatalog.PreparedOpen()}{downloaded}{Resources.ProviderCatalog.OfSeparator()}{reporter.InstrumentsTotal}{Resources.ProviderCatalog.InstrumentNoun()}{(reporter.InstrumentsTotal == 1 ? string.Empty : Resources.ProviderCatalog.PluralSuffix())}{Resources.ProviderCatalog.WordSeparator()}{(downloaded == 1 ? Resources.ProviderCatalog.SingularVerb() : Resources.ProviderCatalog.PluralVerb())}{Resources.ProviderCatalog.PreparedClose()}");
        }

        var missing = reporter.Instruments.Sum(static i => i.MissingSessions);
        // A zero or negative sum of missing sessions means there was nothing to prepare.
        if (missing <= 0)
        {
            return Resources.ProviderCatalog.NothingToPrepare();
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Resources.ProviderCatalog.FilledOpen()}{missing}{Resources.ProviderCatalog.MissingSessionNoun()}{(missing == 1 ? string.Empty : Resources.ProviderCatalog.PluralSuffix())}{Resources.ProviderCatalog.SummarySeparator()}{reporter.Bars:N0}{Resources.ProviderCatalog.BarsWrittenClose()}");
    }

    private async Task<RunDataPreparationException> CreateFailureAsync(PeriodicStatusReporter reporter, string runId, Exception error)
    {
        // A failure status carries no request and zero counts, only the run id and a normalized
        // time.
        var status = reporter.CreateStatus(
            Resources.ProviderCatalog.FailedStatus(),
            runId,
            (HistoryRequest?)null,
            0,
            0,
            null,
            null,
            null,
            NormalizeTimestamp(utcNow()));
        // Forced so the throttle cannot drop the final failure status.
        await reporter.ReportAsync(status, true).ConfigureAwait(false);
        logger.LogWarning(Resources.ProviderCatalog.PreparationFailedLog(), runId);
        // The exception is returned rather than thrown, so the caller decides where to throw it.
        return new RunDataPreparationException(runId, status, error);
    }

    /// <summary>
    /// Record equality compares the Timeframes set by reference, so two keys are equal only if they
    /// share the same set instance.
    /// </summary>
    private sealed record RunDataCacheKey(
        string Provider,
        string DataRoot,
        string FeedId,
        Symbol Symbol,
        HashSet<Timeframe> Timeframes);

    private sealed partial class PeriodicStatusReporter
    {
        public async Task ReportAsync(RunDataPreparationStatusDto status, bool force)
        {
            // With no callback nothing happens, and the throttle timestamp is not advanced.
            if (callback is null) return;

            var now = Stopwatch.GetTimestamp();
            // The first report always passes because the timestamp starts at zero, and a forced
            // report skips the interval check.
            if (!force && lastReportTimestamp != 0 && Stopwatch.GetElapsedTime(lastReportTimestamp, now) < interval)
            {
                return;
            }

            // The timestamp is set before the callback runs, so a failing callback still counts
            // toward throttling.
            lastReportTimestamp = now;
            // Callback exceptions are logged and swallowed, so a failed status report cannot stop
            // preparation.
            try
            {
                await callback(status).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, Resources.ProviderCatalog.StatusCallbackFailedLog());
            }
        }
    }
}
