/*
 * Makes sure a stored quote archive covers one UTC day of a symbol, and fetches and saves a new
 * one if it does not. The day is clamped to a requested window, and ranges the provider cannot
 * serve are looked up first. Requests that touch those ranges fail with the provider's reason.
 * Otherwise an existing archive is imported and checked for manifest issues and coverage gaps. If
 * it is incomplete and downloads are allowed, a new archive is saved for a past day; if downloads
 * are not allowed, the method throws.
 */
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        internal async Task<MassiveQuoteArchive.ArchiveManifest> DownloadQuoteArchive(
            string symbol, DateTime day, string archiveRoot, DateTime fromUtc, DateTime toUtc,
            bool allowDownload, CancellationToken ct)
        {
            var window = new QueryWindow();
            // SpecifyKind only relabels the kind without converting, so the time of day is dropped
            // and the date is taken as UTC.
            day = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc);
            symbol = TradingVenueSymbolResolver.NormalizeMassiveSymbol(symbol, Resources.ArchiveLayout.DJ()).ToUpperInvariant();
            window.SliceEnd = day.AddDays(1);
            // Clamps the request to the day; with fromUtc at 09:30 on the day and toUtc on the
            // next day, SliceStart is 09:30 and endUtc is midnight at the day's end.
            window.SliceStart = fromUtc > day ? fromUtc : day;
            var endUtc = toUtc < window.SliceEnd ? toUtc : window.SliceEnd;
            window.ExcludedWindows = await FindMissingRangesAsync(symbol, day, window.SliceEnd, ct).ConfigureAwait(false);

            // The requested window must be fully servable by the provider.
            if (endUtc > window.SliceStart
                && MassiveQuoteArchive.FindFirstCoverageGap(window.ExcludedWindows, window.SliceStart, endUtc) != (window.SliceStart, endUtc))
            {
                // The provider's reason, when non-null, becomes the exception message; otherwise a
                // message is built from the symbol and range.
                var reason = await GetDownloadLinkAsync(symbol, window.SliceStart, endUtc, ct).ConfigureAwait(false);
                throw new InvalidDataException(reason
                    ?? $"{Resources.ArchiveLayout.KQ()}{symbol}{Resources.ArchiveLayout.Nn()}{window.SliceStart.ToString(Resources.ArchiveLayout.aP())}{Resources.ArchiveLayout.BR()}{endUtc.ToString(Resources.ArchiveLayout.aP())}{Resources.ArchiveLayout.X()}");
            }

            // A null archive means nothing is stored yet, so the whole clamped range counts as the
            // gap below.
            var archive = await ImportArchiveAsync(archiveRoot, symbol, day, ct).ConfigureAwait(false);
            string? issue = archive == null ? null : MassiveQuoteArchive.DescribeManifest(archive);
            IReadOnlyList<(DateTime, DateTime)> coverage = archive == null
                ? Array.Empty<(DateTime, DateTime)>()
                : MassiveQuoteArchive.MergeCoverage(archive);
            (DateTime, DateTime)? gap = archive == null
                ? (window.SliceStart, endUtc)
                : MassiveQuoteArchive.FindFirstCoverageGap(coverage, window.SliceStart, endUtc);

            // A missing span that overlaps an unservable window is reported as a provider limit
            // rather than being downloaded.
            if (gap is { } missing
                && MassiveQuoteArchive.FindFirstCoverageGap(window.ExcludedWindows, missing.Item1, missing.Item2) != missing)
            {
                var reason = await GetDownloadLinkAsync(symbol, missing.Item1, missing.Item2, ct).ConfigureAwait(false);
                throw new InvalidDataException(reason
                    ?? $"{Resources.ArchiveLayout.KQ()}{symbol}{Resources.ArchiveLayout.Nn()}{missing.Item1.ToString(Resources.ArchiveLayout.aP())}{Resources.ArchiveLayout.BR()}{missing.Item2.ToString(Resources.ArchiveLayout.aP())}{Resources.ArchiveLayout.X()}");
            }

            // When downloads are allowed, an archive that serves the request is still replaced
            // unless its coverage plus the unservable windows spans the full day.
            if (archive != null && issue == null && gap == null)
            {
                // With downloads allowed, the whole day (together with unservable windows) has to be covered.
                if (!allowDownload
                    || MassiveQuoteArchive.FindFirstCoverageGap(MergeTimeWindows(coverage, window.ExcludedWindows), window.SliceStart, window.SliceEnd) == null)
                    return archive;
            }

            if (!allowDownload)
            {
                if (archive == null)
                    throw new InvalidDataException(
                        $"{Resources.ArchiveLayout.li()}{symbol}{Resources.ArchiveLayout.aA()}{day.ToString(Resources.ArchiveLayout.W())}{Resources.ArchiveLayout.NO()}");
                // A manifest issue is reported ahead of any gap.
                if (issue != null)
                    throw new InvalidDataException(
                        $"{Resources.ArchiveLayout.KQ()}{symbol}{Resources.ArchiveLayout.bO()}{day.ToString(Resources.ArchiveLayout.W())}{Resources.ArchiveLayout.No()}{issue}{Resources.ArchiveLayout.NP()}"
                        + Resources.ArchiveLayout.Np());
                // Reached only with an archive and no issue, which means the return above was
                // skipped because gap was non-null, so gap.Value is set here.
                throw new InvalidDataException(
                    $"{Resources.ArchiveLayout.KQ()}{symbol}{Resources.ArchiveLayout.bO()}{day.ToString(Resources.ArchiveLayout.W())}{Resources.ArchiveLayout.NQ()}{gap.Value.Item1.ToString(Resources.ArchiveLayout.Nq())}{Resources.ArchiveLayout.NR()}{gap.Value.Item2.ToString(Resources.ArchiveLayout.Nq())}{Resources.ArchiveLayout.Nr()}{Resources.ArchiveLayout.NS()}{archive.Generation}{Resources.ArchiveLayout.Ns()}{MassiveQuoteArchive.FormatCoverage(coverage)}{Resources.ArchiveLayout.NT()}");
            }

            // Days from the current UTC date onward are refused, so only past days are fetched.
            if (day >= DateTime.UtcNow.Date)
                throw new InvalidDataException(Resources.ArchiveLayout.lj());

            // The unservable windows and the window's AcceptsSlice member are passed on so the
            // save can take them into account.
            return await SaveQuoteArchiveAsync(
                symbol,
                day,
                archiveRoot,
                MassiveQuoteStorageMode.ExecutionCore,
                window.ExcludedWindows,
                window.AcceptsSlice,
                ct).ConfigureAwait(false);
        }
    }
}
