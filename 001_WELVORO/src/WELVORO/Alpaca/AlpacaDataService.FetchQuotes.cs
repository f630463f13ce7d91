/*
 * Loads crypto quotes for a symbol over a clamped time window, fetching only the spans that
 * FindMissingRanges reports and splitting each span into pages of at most one calendar day. Each
 * page's quotes are written to historyStore. A page with discarded quotes invalidates the cached
 * coverage for its span, while a clean page records its span as loaded. Discard tallies and the
 * page count are summed into the returned QuoteLoadResult.
 */
using WELVORO.Core.Models;
using WELVORO.Data.Loading;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    private async Task<QuoteLoadResult> FetchQuotesAsync(
        Symbol symbol,
        DateTime requestedFrom,
        DateTime requestedTo,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        var (historyFromUtc, historyToUtc) = GetClampedRange(requestedFrom, requestedTo, null);
        var cachePath = AlpacaStoragePaths.ResolveCryptoDataPath(dataFolder, symbol.Ticker, Resources.Messages.DateDomain());
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<CryptoHistoryRange> coverage = forceRefresh
            ? CryptoHistoryCoverage.Read(cachePath, Resources.Messages.CoverageDomain())
            : [];
        var ranges = FindMissingRanges(historyFromUtc, historyToUtc, coverage);
        long totalQuotes = 0;
        long nonPositivePriceCount = 0;
        long crossedPriceCount = 0;
        int batchCount = 0;
        foreach (var range in ranges)
        {
            var rangeStart = range.FromUtc;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A page ends at the last tick of rangeStart's day, or at range.ToUtc on its final
                // day; for example, a span from 22:00 on one day to 03:00 two days later is
                // fetched as three pages: 22:00 to 23:59:59.9999999, the whole next day, then
                // midnight to 03:00.
                var rangeEnd = rangeStart.Date == range.ToUtc.Date
                    ? range.ToUtc
                    : rangeStart.Date.AddDays(1).AddTicks(-1);
                var historyPage = await FetchSnapshotAsync(symbol.Ticker, rangeStart, rangeEnd, cancellationToken)
                    .ConfigureAwait(false);
                // Discarded quotes mean the page is incomplete, so cached coverage over this span
                // is invalidated and the span is not recorded as loaded further down.
                if (historyPage.DiscardCounts.Total > 0)
                {
                    await MarketDataCoverage.InvalidateRangeAsync(
                        cachePath,
                        CryptoHistoryCoverage.Identity(cachePath, Resources.Messages.CoverageDomain()),
                        rangeStart,
                        rangeEnd,
                        cancellationToken).ConfigureAwait(false);
                }
                await historyStore.LoadQuotesAsync(symbol.Ticker, historyPage.Quotes, cancellationToken).ConfigureAwait(false);
                totalQuotes += historyPage.Quotes.Count;
                nonPositivePriceCount += historyPage.DiscardCounts.NonPositivePrice;
                crossedPriceCount += historyPage.DiscardCounts.CrossedPrice;
                // This counts pages, one per calendar day touched, not one per missing span.
                batchCount++;
                if (historyPage.DiscardCounts.Total == 0)
                {
                    await historyStore.LoadRangeAsync(symbol.Ticker, Resources.Messages.DateDomain(), rangeStart, rangeEnd, cancellationToken, historyPage.Quotes.Count).ConfigureAwait(false);
                }
                // The loop ends only after the page that reaches range.ToUtc; otherwise the next
                // page starts one tick later, at the following midnight, so no instant is skipped
                // or fetched twice.
                if (rangeEnd == range.ToUtc)
                {
                    break;
                }
                rangeStart = rangeEnd.AddTicks(1);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The final flag is true only when no spans were missing, meaning no page was fetched.
        return new QuoteLoadResult(
            totalQuotes,
            new AlpacaQuoteDiscardCounts
            {
                NonPositivePrice = nonPositivePriceCount,
                CrossedPrice = crossedPriceCount
            },
            batchCount,
            0,
            ranges.Count == 0);
    }
}
