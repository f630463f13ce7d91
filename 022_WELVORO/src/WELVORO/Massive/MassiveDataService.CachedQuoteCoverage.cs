/*
 * Checks, day by day, whether the stored quote archives for a ticker fit within the provider's
 * available windows, or re-downloads every day when forced. It normalizes the ticker, fetches the
 * windows once, then imports each day's archive, merges its coverage and clips it to the requested
 * range before searching for a gap.
 */
using Resources;
namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    /// <summary>
    /// Downloads the quote archive of every day in the given ranges, or, without forced download,
    /// checks the stored day archives against the provider's available windows.
    /// </summary>
    internal async Task VerifyCachedQuoteCoverageAsync(string ticker, IReadOnlyList<(DateTime From, DateTime To)> ranges, bool forceDownload, CancellationToken cancellationToken)
    {
        // Empty input returns before the ticker is normalized or any windows are fetched.
        if (ranges.Count == 0)
        {
            return;
        }

        ticker = NormalizeHistoricalStockTicker(ticker);

        IReadOnlyList<(DateTime From, DateTime To)> availableWindows;
        if (forceDownload)
        {
            // A forced run never reaches the gap check, so the windows are not fetched.
            availableWindows = Array.Empty<(DateTime From, DateTime To)>();
        }
        else
        {
            availableWindows = await GetAvailableWindowsAsync(ticker, cancellationToken).ConfigureAwait(false);
        }

        var coverageGapFound = false;
        foreach (var (from, to) in ranges)
        {
            // Starting at from.Date includes a range's first day even when from is mid-day; day <
            // to leaves out a day starting exactly at to.
            for (var day = from.Date; day < to; day = day.AddDays(1d))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (forceDownload)
                {
                    await DownloadQuoteArchive(ticker, day, QuoteArchiveDirectory, from, to, false, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var manifest = await ImportArchiveAsync(QuoteArchiveDirectory, ticker, day, cancellationToken).ConfigureAwait(false);
                // A day with no manifest, or one that DescribeManifest reports on, is skipped and
                // never counts as a gap.
                if (manifest == null || MassiveQuoteArchive.DescribeManifest(manifest) != null)
                {
                    continue;
                }

                foreach (var (coverageStart, coverageEnd) in MassiveQuoteArchive.MergeCoverage(manifest))
                {
                    // Clipping coverage to the range: coverage 08:00–20:00 against a range from
                    // 09:30 is checked as 09:30–20:00.
                    var start = coverageStart > from ? coverageStart : from;
                    var end = coverageEnd < to ? coverageEnd : to;
                    if (MassiveQuoteArchive.FindFirstCoverageGap(availableWindows, start, end).HasValue)
                    {
                        coverageGapFound = true;
                        // This leaves only the coverage loop; later days are still imported before
                        // the throw.
                        break;
                    }
                }
            }
        }

        if (!forceDownload && coverageGapFound)
        {
            // Reached when the stored coverage of some day left a gap in the available windows.
            throw new InvalidDataException(string.Concat(ArchiveLayout.QuoteArchiveUnusablePrefix(), ticker, ArchiveLayout.QuoteArchiveUnusableSuffix()));
        }
    }
}
