/*
 * Records external allocation adjustments as live trade audit facts, rebuilds a session's open
 * position from broker deals plus recorded adjustments, and maps orders to the direction and
 * volume they opened. RecordAllocationAdjustment skips adjustments whose key is already known in
 * the session or matches an entry from the previous run's recovery chain, then persists a fact
 * whose input hash covers every input. BuildPositionSnapshot gathers execution ordinals and
 * adjustments for each run in the recovery chain and replays them with the deals into one open
 * lot. BuildOrderPositionMap walks sorted deals and applies adjustments either after a linked deal
 * or by timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WalkForwardAudit;
using Strings = Localization.Messages;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void RecordAllocationAdjustment(
        LiveSessionEntry session,
        decimal previousQuantity,
        decimal targetQuantity,
        decimal brokerQuantity,
        decimal adjustmentQuantity,
        DateTime occurredAtUtc,
        decimal price,
        DateTime observedAtUtc,
        string reason,
        long? brokerExecutionOrdinal = null)
    {
        // Zero or negative adjustments, and sessions without a strategy run id, produce no audit
        // entry.
        if (adjustmentQuantity <= 0m || string.IsNullOrWhiteSpace(session.StrategyRunId))
        {
            return;
        }

        string allocationBasisId;
        // AllocationBasisId is read under the session lock; every other session field here is read
        // without it.
        lock (session.SyncRoot)
        {
            allocationBasisId = session.AllocationBasisId;
        }

        // Without a prior broker-backed refresh, the observation time stands in as the refresh
        // time, so it also feeds the key and the hash.
        var refreshedAtUtc = session.LastBrokerBackedAllocationRefreshAtUtc.GetValueOrDefault(observedAtUtc);
        // Equal quantities take the second branch, the same as a growing allocation.
        var direction = previousQuantity > targetQuantity ? Strings.kE() : Strings.kd();

        var keyHolder = new AdjustmentKeyHolder();
        keyHolder.Key = BuildAllocationAdjustmentKey(
            session,
            previousQuantity,
            targetQuantity,
            brokerQuantity,
            observedAtUtc,
            refreshedAtUtc,
            allocationBasisId,
            reason);

        // With a broker execution ordinal the key is only checked here and claimed after the audit
        // write succeeds, so a throwing write leaves it free for a retry. Without one, TryAdd
        // claims it up front, so a repeated call returns even if the first write failed.
        var alreadyRecorded = brokerExecutionOrdinal.HasValue
            ? session.RecordedAllocationAdjustmentKeys.ContainsKey(keyHolder.Key)
            : !session.RecordedAllocationAdjustmentKeys.TryAdd(keyHolder.Key, 0);
        if (alreadyRecorded)
        {
            return;
        }

        // An adjustment already stored under the previous run's recovery chain is not recorded
        // again for the new run.
        if (TradeAuditStore.GetExternalAllocationAdjustmentsForRecoveryChain(session.PreviousStrategyRunId).Any(keyHolder.Matches))
        {
            return;
        }

        // The ordinal is derived from the key alone, so a repeated key yields the same ordinal.
        var adjustmentOrdinal = ComputeAdjustmentOrdinal(keyHolder.Key);
        var inputHash = ComputeInputHash(new Dictionary<string, object?>
        {
            [Strings.ada()] = keyHolder.Key,
            [Strings.ade()] = previousQuantity,
            [Strings.adF()] = targetQuantity,
            [Strings.adf()] = brokerQuantity,
            [Strings.dqx()] = adjustmentQuantity,
            [Strings.Iq()] = reason,
            [Strings.adG()] = brokerExecutionOrdinal,
            [Strings.Tq()] = Strings.Det(),
            [Strings.dqY()] = observedAtUtc,
            [Strings.dqy()] = refreshedAtUtc,
            [Strings.dqZ()] = allocationBasisId,
            [Strings.cFd()] = session.PreviousStrategyRunId,
            [Strings.dqz()] = session.BrokerSymbolId,
            [Strings.dRA()] = session.SharedBrokerKey
        });

        // Broker-executed adjustments convert lots through the session's quantity contract and get
        // an external id made of a prefix plus the ordinal; other adjustments use
        // ConvertLotsToVolume and no id. A price of zero or below is stored as null.
        PersistLiveTradeFactAudit(
            session,
            session.StrategyRunId,
            session.Id,
            session.PortfolioId,
            Strings.aHf(),
            occurredAtUtc,
            session.Symbol.ToString(),
            direction,
            adjustmentOrdinal,
            (long?)null,
            (long?)null,
            (long?)null,
            (string?)null,
            Strings.dRa(),
            adjustmentQuantity,
            brokerExecutionOrdinal.HasValue
                ? ResolveLiveQuantityContract(session).ConvertLotsToTransport(adjustmentQuantity, session.Symbol.ToString())
                : ConvertLotsToVolume(session, adjustmentQuantity),
            (decimal?)null,
            price > 0m ? price : (decimal?)null,
            (decimal?)null,
            (decimal?)null,
            (decimal?)null,
            ResolveBrokerAccountLabel(session),
            (string?)null,
            inputHash,
            brokerExecutionOrdinal.HasValue ? $"{Strings.dRB()}{adjustmentOrdinal}" : null);

        if (brokerExecutionOrdinal.HasValue)
        {
            session.RecordedAllocationAdjustmentKeys.TryAdd(keyHolder.Key, 0);
        }
    }

    /// <summary>
    /// Returns null when the session has no quantity contract or the replayed fills leave no open
    /// lot.
    /// </summary>
    private VirtualAllocation? BuildPositionSnapshot(LiveSessionEntry session, IReadOnlyList<ProtoOADeal> deals, string source)
    {
        var scope = new PositionBuildScope();
        scope.Session = session;
        scope.FirstExecutionOrdinals = new Dictionary<long, long>();
        var adjustments = new Dictionary<long, ExternalAllocationAdjustmentAuditEntry>();

        foreach (var runId in GetRecoveryChainRunIds(scope.Session))
        {
            foreach (var (key, ordinal) in TradeAuditStore.GetBrokerExecutionOrdinalsForRecoveryChain(runId))
            {
                // Keeps the smallest ordinal seen for each key across all runs in the chain.
                if (!scope.FirstExecutionOrdinals.TryGetValue(key, out var existing) || ordinal < existing)
                {
                    scope.FirstExecutionOrdinals[key] = ordinal;
                }
            }

            foreach (var adjustment in TradeAuditStore.GetExternalAllocationAdjustmentsForRecoveryChain(runId))
            {
                // Only adjustments for this session's instrument that carry a signed lot quantity
                // count; a later run with the same AdjustmentId overwrites the earlier entry.
                if (string.Equals(adjustment.Instrument, scope.Session.Symbol.ToString(), StringComparison.OrdinalIgnoreCase)
                    && adjustment.AdjustedSignedQuantityLots.HasValue)
                {
                    adjustments[adjustment.AdjustmentId] = adjustment;
                }
            }
        }

        if (scope.Session.QuantityContract == null)
        {
            return null;
        }

        var fills = deals
            .Where(DelegateCache.CachedPredicates.IsRelevantDeal)
            .Select(scope.ToDealFill)
            .Concat(adjustments.Values.Select(scope.ToAdjustmentFill))
            .ToList();
        // Runs before the replay and receives every adjustment gathered, whether or not a lot ends
        // up open.
        SyncAllocationAdjustments(scope.Session, deals, adjustments.Values);
        var openLot = FillUtilities.ReplayOpenLot(fills);
        if (!openLot.HasValue)
        {
            return null;
        }

        // The label gets a suffix only when adjustments took part in the replay.
        var label = adjustments.Count == 0 ? source : source + Strings.dRb();
        return new VirtualAllocation(openLot.Value.SignedQuantity, openLot.Value.EntryPrice, openLot.Value.OpenedAtUtc, label);
    }

    /// <summary>
    /// Maps each order id to its side and cumulative volume for orders that added volume in the
    /// current net direction. Each adjustment tuple holds an optional linked deal id, a timestamp
    /// and a volume.
    /// </summary>
    internal static IReadOnlyDictionary<long, (int, long)> BuildOrderPositionMap(
        IEnumerable<ProtoOADeal> deals,
        IEnumerable<(long?, long, long)>? adjustments = null)
    {
        OrderPositionState state = default;
        state.OrderPositions = new Dictionary<long, (int, long)>();
        state.NetVolume = 0L;
        var adjustmentsAfterDeal = new Dictionary<long, List<long>>();
        var timedAdjustments = new List<(long, long)>();

        // Adjustments with a deal id wait until that deal is processed; the rest are applied by
        // timestamp.
        foreach (var adjustment in (adjustments ?? Array.Empty<(long?, long, long)>()).OrderBy(DelegateCache.CachedPredicates.GetAdjustmentSortKey))
        {
            if (adjustment.Item1.HasValue)
            {
                var dealId = adjustment.Item1.GetValueOrDefault();
                if (!adjustmentsAfterDeal.TryGetValue(dealId, out var dealAdjustments))
                {
                    adjustmentsAfterDeal[dealId] = dealAdjustments = new List<long>();
                }

                dealAdjustments.Add(adjustment.Item3);
            }
            else
            {
                timedAdjustments.Add((adjustment.Item2, adjustment.Item3));
            }
        }

        var nextTimedAdjustment = 0;
        var cumulativeVolumeByOrder = new Dictionary<long, long>();
        var orderedDeals = deals
            .Where(DelegateCache.CachedPredicates.IsPositionDeal)
            .OrderBy(DelegateCache.CachedPredicates.GetDealSortKey)
            .ThenBy(DelegateCache.CachedPredicates.GetDealTieBreakKey);
        foreach (var deal in orderedDeals)
        {
            // Timed adjustments at or before a deal's execution time are applied before that deal.
            while (nextTimedAdjustment < timedAdjustments.Count
                   && timedAdjustments[nextTimedAdjustment].Item1 <= deal.ExecutionTimestamp)
            {
                ApplyAdjustmentVolume(timedAdjustments[nextTimedAdjustment++].Item2, ref state);
            }

            // Volume accumulates per order across all its deals, so a partly filled order reports
            // its total.
            var cumulativeVolume = cumulativeVolumeByOrder.TryGetValue(deal.OrderId, out var priorVolume)
                ? priorVolume + deal.Volume
                : deal.Volume;
            cumulativeVolumeByOrder[deal.OrderId] = cumulativeVolume;

            var side = deal.TradeSide == ProtoOATradeSide.Sell ? -1 : 1;
            // A deal in the net direction opens its full volume; an opposing deal opens only what
            // exceeds the net. Net +100 then a 150 sell gives max(0, 150 - 100) = 50 opening
            // volume.
            var openingVolume = state.NetVolume == 0L || Math.Sign(state.NetVolume) == side
                ? deal.Volume
                : Math.Max(0L, deal.Volume - Math.Abs(state.NetVolume));

            var previousNetVolume = state.NetVolume;
            state.NetVolume += side * deal.Volume;
            // A sign change clears the map, including a drop to zero. In the example, net moves
            // from +100 to -50, the map is cleared, and the sell order is stored as (-1, 150).
            if (previousNetVolume != 0L && Math.Sign(state.NetVolume) != Math.Sign(previousNetVolume))
            {
                state.OrderPositions.Clear();
            }

            if (openingVolume > 0L)
            {
                state.OrderPositions[deal.OrderId] = (side, cumulativeVolume);
            }

            // Adjustments linked to this deal apply right after it, in their sorted order.
            if (adjustmentsAfterDeal.TryGetValue(deal.DealId, out var linkedAdjustments))
            {
                foreach (var adjustmentVolume in linkedAdjustments)
                {
                    ApplyAdjustmentVolume(adjustmentVolume, ref state);
                }
            }
        }

        // Timed adjustments later than the last deal still change the state; they run after the
        // deal loop ends.
        while (nextTimedAdjustment < timedAdjustments.Count)
        {
            ApplyAdjustmentVolume(timedAdjustments[nextTimedAdjustment++].Item2, ref state);
        }

        return state.OrderPositions;
    }
}
