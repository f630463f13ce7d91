/*
 * Reconciles protective orders after an execution touches a position. It cancels the owned entry
 * orders for the route's contract, then reads protective orders and volumes from before and after,
 * and has OrderFillCalculator turn the capped net fill into per-entry update records. Each record
 * may add a close allocation, log warnings and cancel listed orders. It then amends protection
 * with replacement levels reduced by what those cancelled orders left. A cancelled token stops
 * further cancels and amendments, but each cancel or amend that has started runs with
 * CancellationToken.None.
 */
using WELVORO.Core.LiveBroker;
using Microsoft.Extensions.Logging;
using Trading;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    private async Task RenotifyTouchedProtectionAsync(
        IReadOnlyList<LiveBrokerOwnedEntry> ownedEntries,
        PositionSnapshot route,
        CancellationToken cancellationToken,
        long positionKey,
        long? closedTotal,
        long expectedAmount,
        long targetAmount,
        ProtoOATradeSide executionSide)
    {
        // The same id array is reused for the cancel, the protective-order collection and both
        // volume lookups, so all of them refer to one set of entries.
        var entryOrderIds = ownedEntries.Select(DelegateCache.Instance.GetOwnedSequenceId).ToArray();
        await CancelOrdersAsync(route.Conid, entryOrderIds, cancellationToken).ConfigureAwait(false);

        var beforePositions = CollectProtectiveOrders(route.Conid, entryOrderIds);
        var beforeVolumes = CalculatePositionFees(route.Conid, entryOrderIds);
        var afterVolumes = orderLinkStore.GetAllocatedVolumes(entryOrderIds, positionKey);
        // The summed net fill is capped against the summed before-volumes, the nullable
        // closedTotal and expectedAmount before any records are built.
        var filledVolume = OrderFillCalculator.CapVolumeToOpen(
            OrderFillCalculator.SumNetFilledVolume(ownedEntries, beforeVolumes, afterVolumes, beforePositions),
            beforeVolumes.Values.Sum(),
            closedTotal,
            expectedAmount);
        var updates = OrderFillCalculator.BuildFillRecords(
            ownedEntries,
            beforeVolumes,
            filledVolume,
            targetAmount,
            beforePositions,
            configuration.ResizeProtectionAfterOutsideTrade,
            afterVolumes);

        foreach (var update in updates)
        {
            if (update.ClosedAmount > 0)
                orderLinkStore.AddCloseAllocation(positionKey, route.Conid, update.EntryOrderId, update.ClosedAmount, (int)executionSide);

            foreach (var warning in update.UntouchedWarnings)
                logger?.LogWarning(Resources.Messages.mT(), warning);

            // Executed volumes are captured before any cancel runs, keyed by order id;
            // ToDictionary throws if CancelOrderIds contains the same id twice.
            var cancelledVolumes = update.CancelOrderIds.ToDictionary(id => id, GetExecutedVolume);
            bool cancelled = true;
            foreach (var cancelOrderId in update.CancelOrderIds)
            {
                // The caller's token is checked before each cancel, and a stop here marks the
                // update as not fully cancelled.
                if (cancellationToken.IsCancellationRequested)
                {
                    cancelled = false;
                    break;
                }

                try
                {
                    await CancelPendingOrderAsync(cancelOrderId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ProtectionsEnabled)
                {
                    // Failures are caught only while ProtectionsEnabled is false; otherwise the
                    // exception leaves the whole method and later updates are not processed.
                    cancelled = false;
                    logger?.LogWarning(ex, Resources.Messages.mt(), cancelOrderId, update.EntryOrderId);
                }
            }

            // Amending is skipped if any cancel failed or the loop stopped early, if there are no
            // replacements, or if cancellation was requested meanwhile.
            if (!cancelled || update.Replacements.Length == 0 || cancellationToken.IsCancellationRequested)
                continue;

            var totals = new AmountTotals
            {
                ReducedVolume = cancelledVolumes.Sum(ComputeRemainingQuantity)
            };
            // Positive remaining quantity from the cancelled orders reduces each replacement in
            // turn, and levels left without volume are dropped.
            var replacements = totals.ReducedVolume <= 0
                ? update.Replacements
                : update.Replacements
                    .Select(totals.ReduceVolume)
                    .Where(DelegateCache.Instance.HasLevelVolume)
                    .ToArray();
            if (replacements.Length == 0)
                continue;

            try
            {
                // A missing bracket link is allowed; label and comment are then passed as null.
                var bracket = orderLinkStore.TryGetLink(update.EntryOrderId, out OrderBracket existing) ? existing : null;
                await AmendProtectionAsync(route, update.EntryOrderId, executionSide, bracket?.Label,
                    bracket?.Comment, replacements, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ProtectionsEnabled)
            {
                logger?.LogWarning(ex, Resources.Messages.mU(), update.EntryOrderId);
            }
        }
    }
}
