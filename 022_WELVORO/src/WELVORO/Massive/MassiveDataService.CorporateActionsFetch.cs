/*
 * Builds a ticker's corporate-action snapshot from a single capture time. The trading date, the
 * lookback start and a cutoff two days before it are derived first, and then the stored snapshot
 * seeds a new one. One CorporateActionFilter instance carries both the cutoff and the snapshot
 * being built, so its predicates and both refresh branches work on the same evolving state. The
 * split branch runs before the dividend branch, each replaces its own record list and coverage
 * start wholesale, and the store is written last.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Massive.Models;

#endregion

namespace WELVORO.Massive;

public sealed partial class MassiveDataService : IDisposable
{
    // Loads the persisted corporate-action snapshot for a ticker, optionally refreshes its splits and/or dividends,
    // archives the previous snapshot when the refresh narrowed its coverage, then saves and returns the result.
    private async Task<MassiveCorporateActionsSnapshot> FetchCorporateActionsAsync(string ticker, bool refreshSplits, bool refreshDividends, DateOnly? splitsFrom, DateOnly? dividendsFrom, CancellationToken cancellationToken)
    {
        CorporateActionFilter filter = new CorporateActionFilter();
        // This one timestamp is the snapshot's capture time, both observed times and the source of
        // the trading date, so all of them agree.
        DateTime capturedUtc = DateTime.UtcNow;
        DateOnly today = MassiveCorporateActionsStore.TradingDate(capturedUtc);
        DateOnly lookbackStart = MassiveCorporateActionsStore.GetLookbackStart(today);
        filter.CutoffDate = lookbackStart.AddDays(-2);

        // An unreadable snapshot is treated like a missing one.
        MassiveCorporateActionsSnapshot? existing;

        // Load may yield null when there is no snapshot; only JSON errors are swallowed, and any
        // other exception aborts the fetch before anything is saved.
        try { existing = CorporateActionsStore.Load(ticker); }
        catch (JsonException) { existing = null; }

        if (existing is not null && !string.Equals(existing.Ticker, ticker, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so "aapl" matches a stored "AAPL"; a mismatch throws
            // before either store write.
            throw new InvalidDataException($"Corporate actions snapshot ticker '{existing.Ticker}' does not match the requested ticker '{ticker}'.");
        }

        // Seeding with the stored lists, coverage starts and observed times means a kind that
        // isn't refreshed is saved unchanged; with no stored snapshot it starts with empty lists
        // and null coverage.
        filter.CorporateActions = new MassiveCorporateActionsSnapshot(
            ticker,
            capturedUtc,
            existing is not null ? existing.Splits : Array.Empty<MassiveSplitRecord>(),
            existing is not null ? existing.Dividends : Array.Empty<MassiveDividendRecord>())
        {
            SplitsCoveredFrom = existing?.SplitsCoveredFrom,
            DividendsCoveredFrom = existing?.DividendsCoveredFrom,
            SplitsObservedAtUtc = existing?.ResolveObservedAtUtc(true),
            DividendsObservedAtUtc = existing?.ResolveObservedAtUtc(false)
        };

        if (refreshSplits)
        {
            IReadOnlyList<MassiveSplitRecord> splits = await GetStockSplitsAsync(ticker, today, cancellationToken).ConfigureAwait(false);
            // splitsFrom is nullable and a null value compares false, so full history is then
            // needed only if the stored coverage already reached the epoch; with no stored
            // snapshot that side is false too.
            bool needsFullHistory = splitsFrom < lookbackStart || existing?.SplitsCoveredFrom == MassiveCorporateActionsStore.SplitEpoch;
            // && binds tighter than ||, so the archive is ensured only when no fetched split
            // passes IsSplitExecutedBy and full history is needed; otherwise coverage falls back
            // to lookbackStart.
            bool coversEpoch = splits.Any(filter.IsSplitExecutedBy)
                || needsFullHistory && await EnsureArchiveAsync("splits", "stock_splits", filter.CutoffDate, cancellationToken).ConfigureAwait(false);

            filter.CorporateActions = filter.CorporateActions with
            {
                Splits = splits,
                SplitsCoveredFrom = coversEpoch ? MassiveCorporateActionsStore.SplitEpoch : lookbackStart,
                SplitsObservedAtUtc = capturedUtc
            };
            // Build receives the snapshot with the fresh splits; in the dividend branch it also
            // sees any splits refreshed above.
            MassiveAdjustedDataLoader.AdjustmentTable.Build(filter.CorporateActions, ticker, "splits");
        }

        if (refreshDividends)
        {
            IReadOnlyList<MassiveDividendRecord> dividends = await GetDividendsAsync(ticker, today, cancellationToken).ConfigureAwait(false);
            // Same rules as the split branch, using the dividend epoch, the dividend archive and
            // the dividend predicates.
            bool needsFullHistory = dividendsFrom < lookbackStart || existing?.DividendsCoveredFrom == MassiveCorporateActionsStore.DividendEpoch;
            bool coversEpoch = dividends.Any(filter.IsDividendExDateBy)
                || needsFullHistory && await EnsureArchiveAsync("dividends", "v3/reference/dividends", filter.CutoffDate, cancellationToken).ConfigureAwait(false);

            filter.CorporateActions = filter.CorporateActions with
            {
                Dividends = dividends,
                DividendsCoveredFrom = coversEpoch ? MassiveCorporateActionsStore.DividendEpoch : lookbackStart,
                DividendsObservedAtUtc = capturedUtc
            };
            MassiveAdjustedDataLoader.AdjustmentTable.Build(filter.CorporateActions, ticker, "dividends");
        }

        // Keep a dated copy of the previous snapshot when the refresh lost coverage or records it still held.
        if (existing is not null
            && (refreshSplits
                    && (filter.CorporateActions.SplitsCoveredFrom > existing.SplitsCoveredFrom
                        || existing.Splits?.Any(filter.IsSplitCoveredByCutoff) == true)
                || refreshDividends
                    && (filter.CorporateActions.DividendsCoveredFrom > existing.DividendsCoveredFrom
                        || existing.Dividends?.Any(filter.IsDividendCoveredByCutoff) == true)))
        {
            // A later coverage start (such as epoch moving to lookbackStart) or a stored record
            // matching the cutoff predicate triggers the copy; a null stored coverage compares
            // false and a null list counts as no match.
            await CorporateActionsStore.SaveDatedAsync(ticker, existing, cancellationToken).ConfigureAwait(false);
        }

        // The dated copy is written before this save, and the save happens even when neither kind
        // was refreshed, which still updates the capture time.
        await CorporateActionsStore.SaveAsync(filter.CorporateActions, cancellationToken).ConfigureAwait(false);
        // The caller gets the same instance that was just saved.
        return filter.CorporateActions;
    }
}
