/*
 * Lists the folders that hold files for a date range and describes provider outages. The
 * enumerator walks year, month and day folders under a root, using the nearest existing,
 * non-excluded parent when a level is missing or excluded. Duplicate paths are yielded once. The
 * description method finds the first security window overlapping a time range and builds a message
 * from resource text pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        private async Task<string> GetProviderUnavailableDescriptionAsync(
            string symbol,
            DateTime startUtc,
            DateTime endUtc,
            CancellationToken cancellationToken)
        {
            // The symbol is normalized and uppercased before the lookup, so windows are searched
            // and reported under one canonical form.
            symbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.Messages.DJ()).ToUpperInvariant();
            var windows = await GetSecurityWindowsAsync(symbol, cancellationToken).ConfigureAwait(false);
            // Overlap test: a window matching 5 to 10 January overlaps a request for 9 to 20
            // January, because it starts by the end and ends after the start. Only the first match
            // is described.
            var currentWindow = windows.FirstOrDefault(window => window.FromUtc <= endUtc
                                                                 && window.ToUtc >= startUtc);
            // With no overlapping window the caller receives null instead of a message.
            if (currentWindow == null)
                return null;
            return Resources.Messages.kZ()
                   + symbol
                   + Resources.Messages.Hh()
                   + Resources.Messages.La()
                   + currentWindow.FromUtc.ToString(Resources.Messages.kz())
                   + Resources.Messages.LA()
                   + currentWindow.ToUtc.ToString(Resources.Messages.kz())
                   + Resources.Messages.LB()
                   + currentWindow.UnavailableReason
                   + Resources.Messages.dg();
        }

        /// <summary>
        /// Dates are used at day granularity, and each candidate path is yielded lazily in date
        /// order.
        /// </summary>
        private static IEnumerable<string> EnumerateMountedFiles(
            string rootPath,
            string folderName,
            DateTime startDate,
            DateTime endDate,
            HashSet<string> excludedNames)
        {
            // A folder counts only if it exists and its name is not in the exclusion set.
            Func<DirectoryInfo, bool> isIncluded = directory => directory.Exists && !excludedNames.Contains(directory.Name);
            var basePath = Path.Combine(rootPath, folderName.ToLowerInvariant());
            if (!Directory.Exists(basePath))
                yield break;

            // Ordinal set prevents yielding the same fallback path for many days of a month.
            var results = new HashSet<string>(StringComparer.Ordinal);
            var cursor = startDate;
            while (cursor <= endDate)
            {
                var yearDirectory = new DirectoryInfo(Path.Combine(basePath, cursor.ToString(Resources.Messages.DY(), CultureInfo.InvariantCulture)));
                if (!yearDirectory.Exists)
                {
                    // A missing year folder skips the cursor to January 1 of the next year.
                    cursor = new DateTime(cursor.Year + 1, 1, 1);
                    continue;
                }

                // An excluded year folder falls back to the base path for its months.
                var yearPath = isIncluded(yearDirectory) ? yearDirectory.FullName : basePath;
                var year = cursor.Year;
                while (cursor <= endDate && cursor.Year == year)
                {
                    var monthDirectory = new DirectoryInfo(Path.Combine(yearDirectory.FullName, cursor.ToString(Resources.Messages.Dy(), CultureInfo.InvariantCulture)));
                    // Month end is clamped to the range end: cursor 15 March with endDate 20 March
                    // gives 20 March.
                    var monthEnd = new DateTime(cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month));
                    if (monthEnd > endDate)
                        monthEnd = endDate;
                    var monthPath = isIncluded(monthDirectory) ? monthDirectory.FullName : yearPath;

                    if (monthDirectory.Exists)
                    {
                        // Included day folder names are read once per month, not once per day.
                        var childNames = monthDirectory.EnumerateDirectories()
                            .Where(isIncluded)
                            .Select(directory => directory.Name)
                            .ToHashSet(StringComparer.Ordinal);
                        for (var dayCursor = cursor; dayCursor <= monthEnd; dayCursor = dayCursor.AddDays(1))
                        {
                            var dayName = dayCursor.ToString(Resources.Messages.Lb(), CultureInfo.InvariantCulture);
                            var dayPath = Path.Combine(monthDirectory.FullName, dayName);
                            // A day without its own included folder maps to the month path.
                            var candidate = childNames.Contains(dayName) ? dayPath : monthPath;
                            if (results.Add(candidate))
                                yield return candidate;
                        }
                    }
                    else
                    {
                        // With no month folder, only the cursor day is checked, and every day of
                        // that month shares one fallback.
                        var dayDirectory = new DirectoryInfo(Path.Combine(monthDirectory.FullName, cursor.ToString(Resources.Messages.Lb(), CultureInfo.InvariantCulture)));
                        var candidate = isIncluded(dayDirectory) ? dayDirectory.FullName : monthPath;
                        if (results.Add(candidate))
                            yield return candidate;
                    }

                    // Reaching the range end stops enumeration; otherwise the cursor moves to the
                    // next month's first day.
                    if (monthEnd == endDate)
                        yield break;
                    cursor = monthEnd.AddDays(1);
                }
            }
        }
    }
}
