/*
 * Decides whether a futures root needs its continuous contracts rebuilt and computes the frozen
 * price offsets at each contract roll. The public BuildAsync rebuilds only when GetStaleReason
 * gives a reason; it logs that reason and hands off to the options-based BuildAsync.
 * ComputeFrozenOffsetsAsync walks adjacent roll schedule entries and prices each roll from the
 * bars of the outgoing and incoming symbols. It adds an offset only for rolls not already recorded
 * and allowed to freeze, and persists the list when anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.Futures;
using WELVORO.Core.Models;
using App.Text;

using Microsoft.Extensions.Logging;

namespace WELVORO.Data.Futures;

/// <summary>
/// Builds continuous contracts from all individual contracts under one futures root.
/// </summary>
public sealed partial class FuturesContinuousContractService
{
    /// <summary>Rebuilds the minute and daily continuous contracts for a futures root when they are stale.</summary>
    public async Task<FuturesContinuousBuildResult> BuildAsync(
        string providerId,
        string root,
        IReadOnlyCollection<FuturesContinuousResolution> resolutions,
        DateTime? rollsDueAtUtc,
        CancellationToken cancellationToken = default)
    {
        // A null reason means nothing is stale, so the caller gets null rather than a build
        // result; null therefore signals that no rebuild ran.
        var stale = GetStaleReason(providerId, root, resolutions);
        if (stale == null)
        {
            return null;
        }

        logger?.LogInformation(StringTable.LoadString1183(), root, providerId, stale);

        // The requested resolutions only feed the staleness check; the rebuild itself always
        // covers both minute and daily.
        return await BuildAsync(new FuturesContinuousBuildOptions
        {
            ProviderId = providerId,
            Root = root,
            RollsDueAtUtc = rollsDueAtUtc,
            Resolutions = [FuturesContinuousResolution.Minute, FuturesContinuousResolution.Daily],
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Computes the frozen roll offsets for a futures root and persists them when they changed.</summary>
    private async Task<IReadOnlyList<FuturesFrozenRollOffset>> ComputeFrozenOffsetsAsync(
        string providerId,
        string root,
        FuturesRollSchedule rollSchedule,
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> barsBySymbol,
        IReadOnlyDictionary<string, IReadOnlyList<Bar>> orderBarsBySymbol,
        IReadOnlyList<FuturesFrozenRollOffset> existingOffsets,
        bool freezeCurrentWindow,
        List<string> messages,
        CancellationToken cancellationToken)
    {
        var frozenOffsetsPath = GetFrozenOffsetsPath(cacheRoot, providerId, root);
        var utcNow = clock();
        var entries = rollSchedule.Entries;
        // With freezeCurrentWindow every offset is recomputed from scratch; otherwise new offsets
        // are appended to a copy of the existing ones.
        var offsets = freezeCurrentWindow
            ? new List<FuturesFrozenRollOffset>()
            : existingOffsets.ToList();
        // Dropping a non-empty existing set counts as a change, so the store is rewritten even if
        // no roll can be priced this time.
        var changed = freezeCurrentWindow && existingOffsets.Count > 0;

        if (changed)
        {
            messages.Add($"{StringTable.LoadString1184()}{existingOffsets.Count}{StringTable.LoadString1185()}");
        }

        // Each adjacent pair of entries is one roll: with three entries, i takes 0 and 1, giving
        // two rolls, and the last entry has no successor.
        for (var i = 0; i + 1 < entries.Count; i++)
        {
            var current = entries[i];
            var next = entries[i + 1];

            var activeUntilUtc = current.ActiveUntilUtc;
            // An entry with no end time has no roll due yet.
            if (!activeUntilUtc.HasValue)
            {
                continue;
            }

            var rollDueUtc = activeUntilUtc.GetValueOrDefault();
            // A roll already frozen is skipped, matched on both symbols ignoring case and on the
            // exact due time, so duplicates are not added.
            if (offsets.Any(offset =>
                    string.Equals(offset.FromSymbol, current.Symbol, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(offset.ToSymbol, next.Symbol, StringComparison.OrdinalIgnoreCase)
                    && offset.RollDueUtc == rollDueUtc))
            {
                continue;
            }

            var prices = FuturesRollOffsets.TryPrice(
                rollDueUtc,
                GetBarsIfPresent(barsBySymbol, current.Symbol),
                GetBarsIfPresent(barsBySymbol, next.Symbol),
                GetBarsIfPresent(orderBarsBySymbol, current.Symbol),
                GetBarsIfPresent(orderBarsBySymbol, next.Symbol));
            // An unpriceable roll is skipped and stays open for a later call.
            if (prices == null)
            {
                continue;
            }

            // CanFreeze uses the price source, the due time and the current clock to decide
            // whether this offset may be fixed now.
            if (!FuturesRollOffsets.CanFreeze(prices.Source, rollDueUtc, utcNow))
            {
                continue;
            }

            // Symbols are upper-cased and times marked UTC before storing, which keeps later
            // matches and stored values consistent.
            offsets.Add(new FuturesFrozenRollOffset(
                current.Symbol.ToUpperInvariant(),
                next.Symbol.ToUpperInvariant(),
                DateTime.SpecifyKind(rollDueUtc, DateTimeKind.Utc),
                prices.FromPrice,
                prices.ToPrice,
                prices.Label,
                DateTime.SpecifyKind(utcNow, DateTimeKind.Utc)));
            changed = true;

            logger?.LogInformation(
                StringTable.LoadString1186(),
                current.Symbol, next.Symbol, root, providerId, prices.Offset, prices.Label);
        }

        if (changed)
        {
            await FuturesRollOffsetStore.WriteAsync(
                frozenOffsetsPath,
                providerId,
                root,
                offsets,
                cancellationToken).ConfigureAwait(false);
        }

        // Sorting is needed because new offsets are appended after the existing ones and may fall
        // earlier in time.
        return offsets
            .OrderBy(offset => offset.RollDueUtc)
            .ToList();
    }
}
