/*
 * Closes part or all of a broker position that belongs to tracked entries, or closes the tracked
 * side for a reversal. It connects, looks up and checks the contract, then takes RequestGate for
 * the rest of the work. Under the gate it flushes and cancels orders linked to the entries and
 * reads current positions. It rebuilds the entry list, works out how much volume those entries own
 * and how much is already closed, and limits the close volume to both. Sending and settling the
 * close is left to ExitCloseHelpers.RunAsync, whose stages share state through one
 * ExitCloseContext.
 */
using WELVORO.Core.LiveBroker;
using Trading;
using Resources;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersClient : ILiveBrokerAccountPositions, ILiveBrokerAccountValuesSource, ILiveBrokerEquityHistorySource, IInteractiveBrokersClient, IDisposable, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerPositionUnrealizedPnlSource, ILiveBrokerProtectionOrderSource, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerExecutionFeeSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate
{
    /// <summary>
    /// Returns the final execution event, or a rejected or nothing-to-close event without sending;
    /// volume problems throw instead.
    /// </summary>
    private async Task<ProtoOAExecutionEvent> ReduceOwnedPositionCoreAsync(LiveBrokerOwnedExitPlan<ProtoOATradeSide> plan, bool isReversal, Action callback, CancellationToken ct)
    {
        // The context's methods serve as predicates and selectors in the LINQ steps below, so they
        // all see the same plan, reversal flag and callback.
        ExitOrderContext exitContext = new ExitOrderContext
        {
            Plan = plan,
            Client = this,
            IsReversal = isReversal,
            Callback = callback
        };
        // Connecting, contract lookup and checks of the requested volume run before the gate, so
        // these failures never hold RequestGate.
        await ConnectAsync(ct).ConfigureAwait(false);
        exitContext.Context = await GetContractAsync(plan.SymbolId, ct).ConfigureAwait(false);
        EnsureSupported(exitContext.Context);
        ValidateAssetClass(exitContext.Context);
        ValidateVolume(plan.CloseVolume, exitContext.Context);

        // Held until the outer finally, which releases it on every return and exception.
        await RequestGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ExitCloseContext exitSnapshot = new ExitCloseContext();
            exitSnapshot.PlanMatcher = exitContext;
            await FlushOrdersAsync(ct, plan.SymbolId).ConfigureAwait(false);
            exitSnapshot.PositionSide = OppositeTradeSide(plan.ClosingSide);

            // A reversal takes its ids from the link store for this symbol and position side.
            // Otherwise the ids come straight from the plan's entries.
            long[] positionIds = isReversal
                ? orderLinkStore.GetLinksByConid(plan.SymbolId, (int)exitSnapshot.PositionSide).Select(DelegateCache.Instance.GetDefinitionEntryKey).ToArray()
                : plan.Entries.Select(DelegateCache.Instance.GetOwnedIdValue).ToArray();
            // When there are no ids the cancel call is skipped.
            if (positionIds.Length != 0)
            {
                await CancelOrdersAsync(plan.SymbolId, positionIds, ct).ConfigureAwait(false);
            }

            IReadOnlyList<ProtoOAPosition> positions = await GetPositionsAsync(ct).ConfigureAwait(false);
            // SingleOrDefault throws if more than one position matches the plan.
            ProtoOAPosition? position = positions.SingleOrDefault(exitContext.IsPlanPosition);
            // A reversal needs a live position. Without one, the error goes through
            // ProcessExecution as a rejection, with the symbol id in PositionId.
            if (isReversal && position?.TradeData == null)
            {
                ReportOrderError(Messages.OwnedPositionMissing(), null);
                return ProcessExecution(new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderRejected,
                    ErrorCode = Messages.OwnedPositionMissing(),
                    Position = new ProtoOAPosition { PositionId = plan.SymbolId }
                });
            }

            Trading.OrderSnapshot[] protectiveOrders = positionIds.Length == 0
                ? Array.Empty<Trading.OrderSnapshot>()
                : CollectProtectiveOrders(plan.SymbolId, positionIds);
            if (isReversal)
            {
                // Reversal entries are the links with a filled entry whose created entry passes
                // the filter built from the protective orders' ids.
                ExitSymbolFilter filter = new ExitSymbolFilter
                {
                    OpenOrderIds = protectiveOrders.Select(DelegateCache.Instance.GetRoleEntryId).ToHashSet()
                };
                exitSnapshot.Entries = orderLinkStore.GetLinksByConid(plan.SymbolId, (int)exitSnapshot.PositionSide)
                    .Where(exitContext.HasFilledEntry)
                    .Select(exitContext.CreateEntry)
                    .Where(filter.IsWorkingOrder)
                    .OrderBy(DelegateCache.Instance.GetOwnedOrderNumber)
                    .ToArray();
            }
            else
            {
                exitSnapshot.Entries = plan.Entries
                    .Select(exitContext.RefreshEntry)
                    .OrderBy(DelegateCache.Instance.GetOwnedOrderToken)
                    .ToArray();
            }

            long[] entryIds = exitSnapshot.Entries.Select(DelegateCache.Instance.GetOwnedOrderRef).ToArray();
            // CloseVolume carries the volume to send, starting at the requested close volume.
            exitSnapshot.CloseVolume = plan.CloseVolume;
            // With no entries, each of these lookups is replaced by an empty result.
            Dictionary<long, long> filledVolumes = exitSnapshot.Entries.Length == 0
                ? new Dictionary<long, long>()
                : orderLinkStore.GetAllocatedVolumes(entryIds, 0L);
            Trading.OrderSnapshot[] entryOrders = exitSnapshot.Entries.Length == 0
                ? Array.Empty<Trading.OrderSnapshot>()
                : CollectProtectiveOrders(plan.SymbolId, entryIds);
            Dictionary<long, long> volumesByOrder = exitSnapshot.Entries.Length == 0
                ? new Dictionary<long, long>()
                : CalculatePositionFees(plan.SymbolId, entryIds);
            // The amount left to close is the total of the per-order volumes from
            // CalculatePositionFees.
            long remainingVolume = volumesByOrder.Values.Sum();
            exitSnapshot.RemainingVolume = remainingVolume;

            long ownedFilledVolume = exitSnapshot.Entries.Length == 0
                ? 0L
                : OrderFillCalculator.SumNetFilledVolume(exitSnapshot.Entries, volumesByOrder, filledVolumes, entryOrders);
            long alreadyClosedVolume = 0L;

            // For example, HolderVolumeBeforeExit 10, owned filled 6 and remaining 8 give
            // alreadyClosed min(8, 4) = 4, so a CloseVolume of 5 becomes 1. A CloseVolume of 3
            // gives 0 and returns early.
            if (!isReversal && exitSnapshot.Entries.Length != 0 && remainingVolume > 0L)
            {
                alreadyClosedVolume = plan.HolderVolumeBeforeExit is long holderVolume
                    ? Math.Min(remainingVolume, Math.Max(0L, holderVolume - ownedFilledVolume))
                    : Math.Min(remainingVolume, Math.Max(0L, plan.CloseVolume - ownedFilledVolume));
                exitSnapshot.CloseVolume = Math.Max(0L, plan.CloseVolume - alreadyClosedVolume);
                if (exitSnapshot.CloseVolume <= 0L)
                {
                    // This early return skips ProcessExecution and sends nothing.
                    return new ProtoOAExecutionEvent
                    {
                        ExecutionType = ProtoOAExecutionType.OrderFilled,
                        ErrorCode = Messages.NothingToClose(),
                        Position = position ?? CreatePosition(plan.SymbolId, exitSnapshot.PositionSide)
                    };
                }

                // The close can never take more than the entries own.
                if (exitSnapshot.CloseVolume > ownedFilledVolume)
                {
                    exitSnapshot.CloseVolume = ownedFilledVolume;
                }
            }

            // Held volume is signed: it is positive when the position is on the expected side and
            // negative when it is on the other side.
            long heldVolume = position?.TradeData == null
                ? 0L
                : position.TradeData.TradeSide == exitSnapshot.PositionSide
                    ? position.TradeData.Volume
                    : -position.TradeData.Volume;
            // A negative OppositeHeldVolume counts as zero. Checked arithmetic throws
            // OverflowException instead of wrapping. For example, held -2 plus opposite 5 gives 3.
            long closableVolume = checked(heldVolume + Math.Max(0L, plan.OppositeHeldVolume));
            if (closableVolume <= 0L)
            {
                throw new InvalidOperationException(Messages.NoHeldVolume());
            }

            if (exitSnapshot.CloseVolume > closableVolume)
            {
                throw new ArgumentOutOfRangeException(
                    Messages.CloseVolumeParamName(),
                    plan.CloseVolume,
                    $"{Messages.CloseVolumeExceedsPrefix()}{plan.CloseVolume}{Messages.CloseVolumeExceedsMiddle()}{closableVolume}{Messages.CloseVolumeExceedsSuffix()}");
            }

            // The adjusted volume is checked again, and the value returned replaces it.
            exitSnapshot.CloseVolume = ValidateVolume(exitSnapshot.CloseVolume, exitContext.Context);
            ValidateOrderType(exitSnapshot.CloseVolume, exitContext.Context, Messages.OwnedCloseOrderType());

            // For a reversal with a position of 10 and owned filled volume of 6, OppositeVolume is
            // 4 and ClosingVolumeOverride becomes 10 - 4 = 6.
            exitSnapshot.OppositeVolume = isReversal && position?.TradeData != null && exitSnapshot.Entries.Length != 0
                ? Math.Max(0L, position.TradeData.Volume - ownedFilledVolume)
                : 0L;
            if (!isReversal)
            {
                // Without a holder volume there is no override. Otherwise, for example, 10 - 4
                // already closed = 6.
                exitSnapshot.ClosingVolumeOverride = plan.HolderVolumeBeforeExit is long holderBefore
                    ? Math.Max(0L, holderBefore - alreadyClosedVolume)
                    : (long?)null;
            }
            else
            {
                exitSnapshot.ClosingVolumeOverride = position?.TradeData == null
                    ? (long?)null
                    : Math.Max(0L, position.TradeData.Volume - exitSnapshot.OppositeVolume);
            }

            // This is the last cancellation check before any stage runs. Per-run stage state is
            // then cleared so that a nonzero OrderKey can only come from this run.
            ct.ThrowIfCancellationRequested();
            exitSnapshot.OrderKey = 0L;
            exitSnapshot.ExistingOrder = null;
            exitSnapshot.ExecutionEvent = null;

            ProtoOAExecutionEvent executionEvent;
            try
            {
                // The close is sent first. ProtectRemainderAsync gets a delegate that only
                // completes, so no remainder protection is placed here.
                executionEvent = await ExitCloseHelpers.RunAsync(new ExitPlan<ProtoOAExecutionEvent>
                {
                    CloseFirst = true,
                    SendCloseAsync = exitSnapshot.WaitForExitAsync,
                    SettleCloseAsync = exitSnapshot.CloseExitAsync,
                    AnswerWorkingAsync = exitSnapshot.ExecuteCloseAsync,
                    FinishWithoutFillAsync = exitSnapshot.EndWithoutFillAsync,
                    CancelProtectionAsync = exitSnapshot.StartExitAsync,
                    ProtectRemainderAsync = DelegateCache.Instance.CompletedTask,
                    CompleteAsync = exitSnapshot.ProcessExitAsync
                }, ct).ConfigureAwait(false);
            }
            finally
            {
                // A positive key means a stage registered a pending close. It is removed even when
                // RunAsync throws.
                if (exitSnapshot.OrderKey > 0L)
                {
                    pendingCloses.TryRemove(exitSnapshot.OrderKey, out _);
                }
            }

            return executionEvent;
        }
        finally
        {
            RequestGate.Release();
        }
    }
}
