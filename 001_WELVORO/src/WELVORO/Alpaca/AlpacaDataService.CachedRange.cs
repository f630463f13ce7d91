/*
 * Loads stock quote ticks for a time range one UTC calendar day at a time. Each day's window is
 * clipped to the regular session unless extended hours are on, aligned to milliseconds and cut at
 * the history delay. A window is skipped if a full-range request finds it already covered.
 * Otherwise it is fetched through GetBarsAsync and archived, then either recorded as completed
 * coverage or invalidated when quotes were discarded. Crypto requests go straight to
 * FetchQuotesAsync.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Net.WebSockets;
using WELVORO.Core.Models;
using WELVORO.Data;
using WELVORO.Data.Loading;
using Microsoft.Extensions.Logging;

namespace WELVORO.Alpaca;

public sealed partial class AlpacaDataService : IDisposable
{
    /// <summary>
    /// Returns the kept quote total, the summed discard counts and the day counts; the last flag
    /// passed to QuoteLoadResult is always false here.
    /// </summary>
    private async Task<QuoteLoadResult> LoadCachedRangeAsync(
        Symbol Symbol,
        DateTime RangeStart,
        DateTime EndTime,
        bool IsFullRange,
        CancellationToken CancelToken)
    {
        if (configuration.UseCrypto)
        {
            return await FetchQuotesAsync(
                Symbol,
                RangeStart,
                EndTime,
                IsFullRange,
                CancelToken).ConfigureAwait(false);
        }

        ValidateStockFeed();

        // An end before the start is rejected rather than yielding an empty result.
        var utcStart = DateTime.SpecifyKind(RangeStart.ToUniversalTime(), DateTimeKind.Utc);
        var utcEnd = DateTime.SpecifyKind(EndTime.ToUniversalTime(), DateTimeKind.Utc);
        if (utcEnd < utcStart)
        {
            throw new ArgumentOutOfRangeException(nameof(EndTime));
        }

        var storagePath = Path.Combine(AlpacaStoragePaths.ResolveQuoteTickDirectory(dataFolder), $"{Symbol.Ticker.ToLowerInvariant()}{StorageFormatRegistry.TwoDayTbboEventLog.FileExtension}");
        var coverageIdentity = BuildCoverageIdentity(Symbol, AlpacaDownloadResolution.QuoteTick);
        var firstTicks = 0L;
        var lastTicks = 0L;
        var crossedPriceCount = 0L;
        var openDayCount = 0;
        var closedDayCount = 0;
        var marketTimeZone = FindEasternTimeZone();
        var currentDate = utcStart.Date;

        while (currentDate <= utcEnd.Date)
        {
            CancelToken.ThrowIfCancellationRequested();
            // localEnd holds the start of the day's window and localCursor its inclusive end. The
            // first day starts at utcStart and later days at midnight; the last day stops at
            // utcEnd and others one tick before the next midnight.
            var localEnd = currentDate == utcStart.Date
                ? utcStart
                : DateTime.SpecifyKind(currentDate, DateTimeKind.Utc);
            var localCursor = currentDate == utcEnd.Date
                ? utcEnd
                : currentDate.AddDays(1).AddTicks(-1);

            if (!configuration.EnableExtendedHours)
            {
                // The UTC date is read as an Eastern calendar date. On a day when Eastern time is
                // UTC−5, the session is 14:30 to 20:59:59.9999999 UTC, so a 14:00-to-midnight
                // window narrows to that.
                var tradingDay = DateTime.SpecifyKind(currentDate.Date, DateTimeKind.Unspecified);
                var sessionStart = TimeZoneInfo.ConvertTimeToUtc(tradingDay.AddHours(9).AddMinutes(30), marketTimeZone);
                var sessionEndExclusive = TimeZoneInfo.ConvertTimeToUtc(tradingDay.AddHours(16), marketTimeZone);
                var sessionEndInclusive = sessionEndExclusive.AddTicks(-1);
                if (localEnd < sessionStart)
                {
                    localEnd = sessionStart;
                }

                if (localCursor > sessionEndInclusive)
                {
                    localCursor = sessionEndInclusive;
                }

                // Days whose window lies wholly outside the session are skipped without a fetch.
                if (localCursor < localEnd)
                {
                    currentDate = currentDate.AddDays(1);
                    continue;
                }
            }

            var alignedRange = MarketDataCoverage.AlignToStoragePeriod(localEnd, localCursor, TimeSpan.TicksPerMillisecond);
            localEnd = alignedRange.Item1;
            localCursor = alignedRange.Item2;
            // Data newer than now minus HistoryDelay is excluded; the cutoff is floored to a whole
            // millisecond and made exclusive by dropping one tick.
            var latestEligibleSessionEnd = DateTime.UtcNow - HistoryDelay;
            latestEligibleSessionEnd = new DateTime((latestEligibleSessionEnd.Ticks / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            var latestEligibleInclusive = latestEligibleSessionEnd.AddTicks(-1);
            if (localCursor > latestEligibleInclusive)
            {
                localCursor = latestEligibleInclusive;
            }

            if (localCursor < localEnd)
            {
                currentDate = currentDate.AddDays(1);
                continue;
            }

            // Only full-range loads trust existing coverage; partial loads always refetch.
            if (IsFullRange &&
                MarketDataCoverage.Covers(storagePath, coverageIdentity, localEnd, localCursor, null))
            {
                currentDate = currentDate.AddDays(1);
                continue;
            }

            // Receipts are read before writing so they can be passed to the coverage record below.
            var existingReceipts = MarketDataCoverage.Read(storagePath, coverageIdentity, null);
            var loadResult = await GetBarsAsync(
                Symbol.Ticker,
                localEnd,
                localCursor,
                CancelToken).ConfigureAwait(false);
            // Every fetched day is counted here, including explicitly closed ones.
            openDayCount++;
            if (loadResult.IsExplicitClosedMarketDay)
            {
                closedDayCount++;
            }

            // lastTicks sums non-positive-price discards, and firstTicks sums kept quotes.
            lastTicks += loadResult.DiscardCounts.NonPositivePrice;
            crossedPriceCount += loadResult.DiscardCounts.CrossedPrice;
            // When any quote is discarded, the completed receipt below is skipped, but the kept
            // quotes are still archived.
            if (loadResult.DiscardCounts.Total > 0)
            {
                await MarketDataCoverage.InvalidateRangeAsync(
                    storagePath,
                    coverageIdentity,
                    localEnd,
                    localCursor,
                    CancelToken).ConfigureAwait(false);
            }

            if (loadResult.Quotes.Count > 0)
            {
                await quoteArchive.Value.WriteQuotesAsync(
                    Symbol.Ticker,
                    Symbol.AssetClass,
                    loadResult.Quotes,
                    CancelToken).ConfigureAwait(false);
            }

            if (loadResult.DiscardCounts.Total == 0)
            {
                await MarketDataCoverage.RecordCompletedQueryAsync(
                    storagePath,
                    coverageIdentity,
                    localEnd,
                    localCursor,
                    loadResult.Quotes.Count,
                    CancelToken,
                    existingReceipts,
                    null,
                    null).ConfigureAwait(false);
            }

            firstTicks += loadResult.Quotes.Count;
            // Clearing the reference and forcing a blocking full collection without compaction
            // lets the day's quotes be reclaimed before the next day loads.
            loadResult = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, false);

            currentDate = currentDate.AddDays(1);
        }

        var counts = new AlpacaQuoteDiscardCounts
        {
            NonPositivePrice = lastTicks,
            CrossedPrice = crossedPriceCount
        };
        logger?.LogInformation(
            UserFacingLogMessages.AlpacaQuoteTotals,
            Symbol.Ticker,
            firstTicks,
            counts.Total,
            counts.NonPositivePrice,
            counts.CrossedPrice,
            UserFacingLogMessages.Lf);

        return new QuoteLoadResult(
            firstTicks,
            counts,
            openDayCount,
            closedDayCount,
            false);
    }
}
