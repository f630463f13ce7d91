/*
 * Fills gaps in the per-ticker corporate-action cache before data in a given adjustment mode or
 * as-of cutoff is used. Coverage is checked once without locks, then again under an in-process
 * gate and a cross-process lock, so a caller that waited on another's fetch can return without
 * fetching. Only the split or dividend kinds still uncovered are fetched, and the snapshot goes to
 * the store to apply.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Concurrency;
using WELVORO.Core.MarketData;

namespace WELVORO.Massive
{
    public sealed partial class MassiveDataService : IDisposable
    {
        /// <summary>
        /// Ensures the corporate-action cache for <paramref name="ticker"/> covers the requested span in
        /// <paramref name="adjustmentMode"/> semantics, or for an explicit <paramref name="asOfUtc"/> cutoff.
        /// Missing splits and dividends are fetched under an in-process gate and a cross-process lock.
        /// </summary>
        public async Task EnsureCorporateActionsAsync(
            string ticker,
            DateOnly coveredFrom,
            DateTime coveredTo,
            string adjustmentMode,
            CancellationToken ct,
            DateTime? asOfUtc)
        {
            var normalized = NormalizeHistoricalStockTicker(ticker);
            // An as-of cutoff needs both splits and dividends, whatever the mode says.
            var includesSplit = HistoricalDataAdjustmentModeIds.IncludesSplit(adjustmentMode)
                                || asOfUtc.HasValue;
            var includesDividend = HistoricalDataAdjustmentModeIds.IncludesDividend(adjustmentMode)
                                   || asOfUtc.HasValue;
            if (!includesSplit && !includesDividend)
                return;

            if (CorporateActionsStore.CoversRange(
                    normalized, coveredFrom, coveredTo, adjustmentMode, asOfUtc))
                return;

            // The gate is keyed by the full path, so differently written paths to the same cache
            // file share one gate.
            using var gate = await ArchiveLocks
                .AcquireAsync(Path.GetFullPath(CorporateActionsStore.GetPath(normalized)), ct).ConfigureAwait(false);

            using var cpl = await AcquireLockAsync(normalized, ct).ConfigureAwait(false);
            // Re-checked under both locks because another holder may have filled the cache while
            // this call waited.
            if (CorporateActionsStore.CoversRange(
                    normalized, coveredFrom, coveredTo, adjustmentMode, asOfUtc))
                return;

            var lookbackFrom = asOfUtc.HasValue
                ? MassiveCorporateActionsStore.TradingDate(asOfUtc.Value)
                : coveredFrom;
            // Except in the mode from Resources.Messages.M(), the fetch starts at the earlier of
            // the cutoff's trading date and coveredFrom.
            if (adjustmentMode != Resources.Messages.M() && coveredFrom < lookbackFrom)
                lookbackFrom = coveredFrom;

            // With a cutoff, splits are always refetched; otherwise only when the split range is
            // not already covered.
            var needsSplits = includesSplit
                              && (asOfUtc.HasValue
                                  || !CorporateActionsStore.CoversRange(
                                      normalized, coveredFrom, coveredTo, Resources.Messages.S(), null));
            var needsDividends = includesDividend
                                 && (asOfUtc.HasValue
                                     || !CorporateActionsStore.CoversRange(
                                         normalized, coveredFrom, coveredTo, Resources.Messages.s(), null));

            // A kind that is not needed gets a null start date.
            var snapshot = await FetchCorporateActionsAsync(
                normalized,
                needsSplits,
                needsDividends,
                needsSplits ? lookbackFrom : null,
                needsDividends ? lookbackFrom : null,
                ct).ConfigureAwait(false);
            MassiveCorporateActionsStore.ApplyRequiredAdjustments(
                snapshot, normalized, coveredFrom, coveredTo, adjustmentMode, asOfUtc);
        }
    }
}
