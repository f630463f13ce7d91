/*
 * Works out which days of local market data exist for a symbol and checks whether stored bar data
 * is continuous enough to use. ResolveWindowBounds takes the earliest and latest day from .data
 * file names that begin with "yyyyMMdd" and widens them with the range from ComputeDateRange.
 * HasCoverageForRange trusts that computed range when it spans the request, and otherwise counts
 * weekdays with no day file. ScanForTimestampGaps opens each data source's bar file and asks
 * BinaryBarReader for a timestamp gap, with ClassifyGap as the callback that judges each gap. All
 * of them build paths from TradingConfiguration.DataFolder and walk the shared dataFileFolders
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WELVORO.Api.Services.Notifications;
using WELVORO.CTrader.Services;
using WELVORO.Core.Models;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;
using Messages = Localization.Messages;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Returns (null, null) when no file name parses and ComputeDateRange gives nothing. For
        /// example, files 20240102.data and 20240315.data with a computed range of
        /// 2024-01-01..2024-03-10 yield 2024-01-01..2024-03-15.
        /// </summary>
        private (DateTime? DataStart, DateTime? DataEnd) ResolveWindowBounds(string symbol, string provider, string timeFrame)
        {
            DateTime? dataStart = null;
            // Lower-casing makes "EURUSD" and "eurusd" build the same folder path, which matters
            // on case-sensitive file systems.
            var normalizedSymbol = symbol.ToLowerInvariant();
            DateTime? dataEnd = null;

            foreach (var dataSourceFolder in dataFileFolders)
            {
                var basePath = Path.Combine(
                    TradingConfiguration.DataFolder,
                    dataSourceFolder,
                    provider,
                    timeFrame,
                    normalizedSymbol);
                // A source folder without this provider, timeframe or symbol is skipped rather
                // than raising an error.
                if (!Directory.Exists(basePath))
                {
                    continue;
                }

                foreach (var path in Directory.EnumerateFiles(basePath, "*.data", SearchOption.TopDirectoryOnly))
                {
                    var fileName = Path.GetFileName(path);
                    // Only the first eight characters are parsed. "20240102_a.data" counts as
                    // 2024-01-02, while "notes.data" or an impossible date such as "20241340" is
                    // ignored.
                    if (string.IsNullOrWhiteSpace(fileName) || fileName.Length < 8 ||
                        !DateTime.TryParseExact(fileName[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fileDate))
                    {
                        continue;
                    }

                    var day = fileDate.Date;
                    if (!dataStart.HasValue || day < dataStart.Value)
                    {
                        dataStart = day;
                    }

                    if (!dataEnd.HasValue || day > dataEnd.Value)
                    {
                        dataEnd = day;
                    }
                }
            }

            // The computed range can only widen the bounds found from files, never narrow them.
            var (rangeStart, rangeEnd) = ComputeDateRange(symbol, provider, timeFrame);
            if (rangeStart.HasValue && (!dataStart.HasValue || rangeStart.Value < dataStart.Value))
            {
                dataStart = rangeStart;
            }

            if (rangeEnd.HasValue && (!dataEnd.HasValue || rangeEnd.Value > dataEnd.Value))
            {
                dataEnd = rangeEnd;
            }

            return (dataStart, dataEnd);
        }

        /// <summary>
        /// Daily requests and empty or inverted windows always report no coverage. Despite its
        /// name, maxAllowedMissingBars limits missing weekdays, not bars.
        /// </summary>
        private bool HasCoverageForRange(
            string symbol,
            string provider,
            Timeframe timeFrame,
            DateTime dataStart,
            DateTime dataEnd,
            int maxAllowedMissingBars = 3)
        {
            if (timeFrame == Timeframe.Daily)
            {
                return false;
            }

            if (dataEnd <= dataStart)
            {
                return false;
            }

            // Second and tick requests compute their range from the tick folder; every other
            // timeframe uses the minute folder.
            var timeFrameFolder = timeFrame.IsSecond || timeFrame.IsTick
                ? Messages.ErrorText.TickFolder()
                : Messages.ErrorText.MinuteFolder();
            var (rangeStart, rangeEnd) = ComputeDateRange(symbol, provider, timeFrameFolder);
            // Second and tick data whose range spans the whole request count as covered. Minute
            // data whose range spans the whole request goes to the continuity check.
            if (rangeStart.HasValue && rangeStart.Value <= dataStart.Date &&
                rangeEnd.HasValue && rangeEnd.Value >= dataEnd.Date)
            {
                if (timeFrame.IsSecond || timeFrame.IsTick)
                {
                    return true;
                }

                return HasContinuousCoverage(symbol, provider, dataStart, dataEnd);
            }

            // When the computed range falls short, this fallback always counts minute-folder day
            // files, even for second or tick requests.
            var symbolNormalized = symbol.ToLowerInvariant();
            var daysWithData = new HashSet<DateTime>();
            foreach (var dataSourceFolder in dataFileFolders)
            {
                var basePath = Path.Combine(
                    TradingConfiguration.DataFolder,
                    dataSourceFolder,
                    provider,
                    Messages.ErrorText.MinuteFolder(),
                    symbolNormalized);
                if (!Directory.Exists(basePath))
                {
                    continue;
                }

                foreach (var path in Directory.EnumerateFiles(basePath, "*.data", SearchOption.TopDirectoryOnly))
                {
                    var fileName = Path.GetFileName(path);
                    if (string.IsNullOrWhiteSpace(fileName) || fileName.Length < 8 ||
                        !DateTime.TryParseExact(fileName[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fileDate))
                    {
                        continue;
                    }

                    var day = fileDate.Date;
                    // Days outside the window are ignored. The set collapses the same day found in
                    // several source folders into one entry.
                    if (day >= dataStart.Date && day <= dataEnd.Date)
                    {
                        daysWithData.Add(day);
                    }
                }
            }

            // Weekends are not expected to carry day files.
            var missingDays = 0;
            // Weekday holidays count as missing. For example, Mon 2024-01-01..Fri 2024-01-12 with
            // files missing on the 3rd, 4th, 9th and 10th reaches four missing days, which exceeds
            // the default of 3, so it returns false.
            for (var day = dataStart.Date; day <= dataEnd.Date; day = day.AddDays(1))
            {
                if (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                {
                    continue;
                }

                if (daysWithData.Contains(day))
                {
                    continue;
                }

                missingDays++;
                if (missingDays > maxAllowedMissingBars)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true and stops at the first source file, in dataFileFolders order, where a gap
        /// is reported. It returns false when no source has a file or none reports a gap.
        /// </summary>
        private bool ScanForTimestampGaps(string symbol, string provider, DateTime dataStart, DateTime dataEnd, TimeSpan tolerance)
        {
            var normalizedSymbol = symbol.ToLowerInvariant();
            foreach (var dataSourceFolder in dataFileFolders)
            {
                var path = Path.Combine(
                    TradingConfiguration.DataFolder,
                    dataSourceFolder,
                    provider,
                    Messages.ErrorText.GapScanFolder(),
                    normalizedSymbol + Messages.ErrorText.BarFileExtension());
                if (!File.Exists(path))
                {
                    continue;
                }

                // Coverage receipts are read only for providers with the configured prefix. Other
                // providers get an empty list, so ClassifyGap's coverage check finds the whole gap
                // uncovered and falls through to its later checks.
                IReadOnlyList<MarketDataCoverageReceipt> coverage = provider.StartsWith(Messages.ErrorText.CoverageSourcePrefix(), StringComparison.OrdinalIgnoreCase)
                    ? MarketDataCoverage.Read(
                        path,
                        CTraderDataService.GetCoverageTimeFrame(path, DownloadResolution.Daily))
                    : Array.Empty<MarketDataCoverageReceipt>();

                // ToUniversalTime treats a DateTime of kind Unspecified as local time, so callers
                // must pass Local or Utc values.
                var gap = BinaryBarReader.FindTimestampGapLongerThan(
                    path,
                    dataStart.ToUniversalTime(),
                    dataEnd.ToUniversalTime(),
                    tolerance,
                    timestampGap => ClassifyGap(symbol, provider, coverage, timestampGap));
                if (!gap.HasValue)
                {
                    continue;
                }

                Logger.LogWarning(
                    "local tick data diagnostic cached {Symbol} kind={Kind} previous={Previous:O} next={Next:O}",
                    path,
                    gap.Value.Kind,
                    gap.Value.PreviousUtc,
                    gap.Value.NextUtc);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the gap is accounted for, either by coverage receipts, a futures
        /// session break or a backfill check, and false when it is not.
        /// </summary>
        private bool ClassifyGap(
            string symbol,
            string provider,
            IReadOnlyList<MarketDataCoverageReceipt> coverage,
            BinaryBarReader.TimestampGap gap)
        {
            // Some gap kinds exclude the previous bar's minute by starting one minute later. Some
            // exclude the next timestamp by ending one tick before it. For a
            // GridCrossingLowerBound gap from 10:00 to 10:05, the span checked is 10:01 to
            // 10:04:59.9999999.
            var lower = gap.Kind is BinaryBarReader.TimestampGapKind.GridCrossingLowerBound
                or BinaryBarReader.TimestampGapKind.CrossesExpectedBar
                ? gap.PreviousUtc.AddMinutes(1)
                : gap.PreviousUtc;
            var upper = gap.Kind is BinaryBarReader.TimestampGapKind.LongerThanThreshold
                or BinaryBarReader.TimestampGapKind.GridCrossingLowerBound
                ? gap.NextUtc.AddTicks(-1)
                : gap.NextUtc;

            // A gap too short to leave any span is accepted. For example, CrossesExpectedBar from
            // 10:00 to 10:00:30 gives lower 10:01, which is later than upper 10:00:30.
            if (lower > upper)
            {
                return true;
            }

            // Uncovered pieces that are off the one-minute grid are dropped first. If nothing
            // remains, the receipts fully explain the gap.
            if (MarketDataCoverage
                    .WithoutRangesOffGrid(
                        MarketDataCoverage.GetUncoveredRanges(lower, upper, coverage),
                        TimeSpan.FromMinutes(1))
                    .Count == 0)
            {
                return true;
            }

            // For futures providers, the session calendar for the day of the previous timestamp
            // decides alone, and the backfill checks are never reached.
            if (FuturesChartSessionCalendars.UsesFuturesSessionCalendar(provider))
            {
                return FuturesChartSessionCalendars.ForSymbol(symbol, DateOnly.FromDateTime(gap.PreviousUtc)).IsSessionBreak(gap);
            }

            // Any gap kind not listed falls to default and is treated as not accounted for.
            switch (gap.Kind)
            {
                case BinaryBarReader.TimestampGapKind.LongerThanThreshold:
                case BinaryBarReader.TimestampGapKind.MissingPriorExpectedBar:
                    return IsGapBackfilled(symbol, provider, gap);
                case BinaryBarReader.TimestampGapKind.GridCrossingLowerBound:
                    return IsGridGapBackfilled(symbol, provider, gap.PreviousUtc, gap.NextUtc);
                case BinaryBarReader.TimestampGapKind.CrossesExpectedBar:
                    return IsCrossingGapBackfilled(symbol, provider, gap.PreviousUtc, gap.NextUtc);
                default:
                    return false;
            }
        }
    }
}
