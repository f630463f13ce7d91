/*
 * Reduces or fully closes the holding in one symbol by sending a single market exit order. The
 * method first connects and loads the account currency and contract details. It then holds a
 * session gate and a semaphore, which it fetches from symbolGates under cacheFilePath. Under these
 * it works out which owned entries the exit covers, how much volume unfilled orders still reserve,
 * and whether enough volume is held. It registers the exit order in the pending maps and the link
 * store, saves state, and passes the send, settle, cancel and complete steps to
 * ExitCloseHelpers.RunAsync with a 90-second timeout. A follow-up reduction is scheduled
 * afterwards if the exit order is still working or unfilled volume has grown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;

namespace WELVORO.InteractiveBrokers;

public sealed partial class InteractiveBrokersTwsClient : IInteractiveBrokersClient, IDisposable, ILiveBrokerAccountValuesSource, ILiveBrokerAccountPositions, ILiveBrokerEquityHistorySource, ILiveBrokerExecutionFeeSource, ILiveBrokerMarketDataContinuitySource, ILiveBrokerPositionUnrealizedPnlSource, IInteractiveBrokersProtectedOrders, ILiveBrokerPositionProtectionCapabilities, ILiveBrokerNativeProtectionExecutionSource, ILiveBrokerProtectionOrderSource, ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>, ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>, ILiveBrokerOwnedExitOrderProbe, ILiveBrokerProtectionResizePolicy, ILiveBrokerCapabilityGate, ILiveBrokerTradePrintStream
{
    /// <summary>
    /// skipsReduction becomes IsFinal. In final mode the covered entries are rebuilt from the link
    /// store. Otherwise they come from the plan's own Entries.
    /// </summary>
    private async Task<ProtoOAExecutionEvent> RunReductionAsync(LiveBrokerOwnedExitPlan<ProtoOATradeSide> exitPlan, bool skipsReduction, Action continuation, CancellationToken cancellationToken)
    {
        ProtoOAExecutionEvent result = null;
        var request = new CloseRequest();
        request.ExitPlan = exitPlan;
        request.Client = this;
        request.Continuation = continuation;
        request.CancelToken = cancellationToken;
        request.IsFinal = skipsReduction;
        await ConnectAsync(request.CancelToken).ConfigureAwait(false);
        await GetAccountCurrencyAsync(request.CancelToken).ConfigureAwait(false);
        // Contract details must come before validation and both NormalizeQuantity calls, which
        // read them.
        request.Context = await RequestContractDetailsAsync(request.ExitPlan.SymbolId, request.CancelToken).ConfigureAwait(false);
        ValidateSecurityType(request.Context);
        EnsureNotExpired(request.Context);
        // This first normalization checks the plan's CloseVolume before any gate is taken. The
        // value is overwritten once closeVolume has been adjusted.
        var quantity = NormalizeQuantity(request.Context, request.ExitPlan.CloseVolume);
        var reductionOrderId = 0;
        // The session gate is taken before the semaphore and released after it. The semaphore's
        // finally runs inside this using block.
        using (await session.AcquireGateAsync(request.CancelToken).ConfigureAwait(false))
        {
            var gate = symbolGates.GetOrAdd(cacheFilePath, DelegateCache.Instance.CreateGate);
            await gate.WaitAsync(request.CancelToken).ConfigureAwait(false);
            try
            {
                var context = new CloseContext();
                context.Scope = request;
                // The context side is the opposite of the plan's ClosingSide. It is used for link
                // lookup, for the signed position volume and for any synthetic position.
                context.ClosingSide = request.ExitPlan.ClosingSide == ProtoOATradeSide.Buy ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy;
                var positions = await GetPositionsAsync(request.CancelToken).ConfigureAwait(false);
                // SingleOrDefault throws if more than one position matches the request.
                var position = positions.SingleOrDefault(request.IsSymbolMatch);
                if (request.IsFinal)
                {
                    var holdingFilter = new ExitHoldingFilter();
                    // Final mode takes every link for this symbol and side. Entries are kept only
                    // if they are still open and either filled, per the order snapshots, or
                    // tracked, and they are ordered by time.
                    var links = orderLinkStore.GetLinksByConid(request.ExitPlan.SymbolId, (int)context.ClosingSide);
                    var linkIds = links.Select(DelegateCache.Instance.GetBracketKey).ToArray();
                    // With no links, the snapshot call is skipped and the filled set stays empty.
                    holdingFilter.filledOrderIds = linkIds.Length != 0
                        ? BuildOrderSnapshots(request.ExitPlan.SymbolId, linkIds).Select(DelegateCache.Instance.GetOrderSnapshotKey).ToHashSet()
                        : new HashSet<long>();
                    context.OwnedEntries = links
                        .Where(request.IsStillOpen)
                        .Select(request.BuildOwnedEntry)
                        .Where(holdingFilter.IsFilledOrTracked)
                        .OrderBy(DelegateCache.Instance.GetOwnedEntryTime)
                        .ToArray();
                }
                else
                {
                    // Non-final mode refreshes the plan's entries and orders them by sequence.
                    context.OwnedEntries = request.ExitPlan.Entries
                        .Select(request.RefreshOwnedEntry)
                        .OrderBy(DelegateCache.Instance.GetOwnedEntrySequence)
                        .ToArray();
                }

                var ids = context.OwnedEntries.Select(DelegateCache.Instance.GetOwnedEntryOrderId).ToArray();
                var closeVolume = request.ExitPlan.CloseVolume;
                // With no entries, every lookup is skipped: the collections are empty,
                // unfilledVolume is 0 and netFilled is 0.
                var allocated = context.OwnedEntries.Length != 0 ? orderLinkStore.GetAllocatedVolumes(ids, 0L) : new Dictionary<long, long>();
                Trading.OrderSnapshot[] snapshots = context.OwnedEntries.Length != 0
                    ? BuildOrderSnapshots(request.ExitPlan.SymbolId, ids)
                    : Array.Empty<Trading.OrderSnapshot>();
                var unfilled = context.OwnedEntries.Length != 0 ? SumUnfilledByFamily(request.ExitPlan.SymbolId, ids) : new Dictionary<long, long>();
                var unfilledVolume = unfilled.Values.Sum();
                // RequestTicks stores the unfilled volume as it was before the exit. The finally
                // block compares against it to detect unfilled volume that grew during the exit.
                context.RequestTicks = unfilledVolume;
                var netFilled = context.OwnedEntries.Length != 0
                    ? Trading.OrderFillCalculator.SumNetFilledVolume(context.OwnedEntries, unfilled, allocated, snapshots)
                    : 0L;
                var reserved = 0L;

                if (!request.IsFinal && context.OwnedEntries.Length != 0 && unfilledVolume > 0L)
                {
                    // Example: HolderVolumeBeforeExit 10, netFilled 6 and unfilled 3 give reserved
                    // = min(3, max(0, 10-6)) = 3. A CloseVolume of 5 then leaves 2 to close, and a
                    // CloseVolume of 3 leaves 0.
                    reserved = Math.Min(unfilledVolume, Math.Max(0L, (request.ExitPlan.HolderVolumeBeforeExit ?? request.ExitPlan.CloseVolume) - netFilled));
                    closeVolume = Math.Max(0L, request.ExitPlan.CloseVolume - reserved);
                    if (closeVolume <= 0L)
                    {
                        // Nothing is sent when reserved volume covers the whole exit. The finally
                        // still releases the gate, and reductionOrderId stays 0, so no reduction
                        // is scheduled.
                        return new ProtoOAExecutionEvent
                        {
                            ExecutionType = ProtoOAExecutionType.OrderFilled,
                            ErrorCode = Resources.Messages.mQ(),
                            Position = position?.Clone() ?? CreatePosition(request.ExitPlan.SymbolId, context.ClosingSide)
                        };
                    }

                    // The close is capped at the owned volume that has actually filled.
                    if (closeVolume > netFilled) closeVolume = netFilled;
                }

                // The volume is signed: positive when the position's side equals the context side,
                // negative otherwise, and 0 with no position.
                var positionVolume = position is null
                    ? 0L
                    : position.TradeData.TradeSide == context.ClosingSide ? position.TradeData.Volume : -position.TradeData.Volume;
                // OppositeHeldVolume is floored at zero. checked turns an overflow into an
                // OverflowException instead of a wrapped value.
                var heldVolume = checked(positionVolume + Math.Max(0L, request.ExitPlan.OppositeHeldVolume));
                if (heldVolume <= 0L) throw new InvalidOperationException(Resources.Messages.mq());
                if (closeVolume > heldVolume) throw new InvalidOperationException(Resources.Messages.pP());
                // The quantity is renormalized from the adjusted closeVolume, and this value goes
                // into the order record.
                quantity = NormalizeQuantity(request.Context, closeVolume);

                // Example: a final exit with position volume 8 and netFilled 5 gives surplus 3, so
                // ExpectedVolume is 8 - 3 = 5.
                context.SurplusVolume = request.IsFinal && position is not null && context.OwnedEntries.Length != 0
                    ? Math.Max(0L, position.TradeData.Volume - netFilled)
                    : 0L;
                // Non-final mode gives null when HolderVolumeBeforeExit is absent. Final mode
                // gives null when there is no position.
                context.ExpectedVolume = !request.IsFinal
                    ? request.ExitPlan.HolderVolumeBeforeExit is long holderBefore ? Math.Max(0L, holderBefore - reserved) : (long?)null
                    : position is null ? null : (long?)Math.Max(0L, position.TradeData.Volume - context.SurplusVolume);
                // This is the last cancellation check before an order id is consumed and state is
                // written.
                request.CancelToken.ThrowIfCancellationRequested();
                context.ExitOrderId = session.NextOrderId();
                context.ExitKey = Resources.Messages.IB() + Guid.NewGuid().ToString(Resources.Messages.K());
                context.ExitReason = request.ExitPlan.ClosingSide == ProtoOATradeSide.Buy ? Resources.Messages.eA() : Resources.Messages.dH();
                context.ExitSnapshotState = new OrderRecord(
                    context.ExitOrderId,
                    request.ExitPlan.SymbolId,
                    context.ExitKey,
                    request.ExitPlan.Label,
                    request.ExitPlan.Comment,
                    ProtoOAOrderType.Market,
                    Now,
                    true,
                    DateTime.UtcNow.Ticks,
                    Resources.Messages.hm(),
                    null,
                    null,
                    context.ExitReason,
                    quantity,
                    false,
                    0,
                    0,
                    Resources.Messages.ET(),
                    Resources.Messages.cl(),
                    true,
                    true,
                    null,
                    false);
                // The exit order is entered in cancelledOrderIds2, pendingOrders and the link
                // store before the send step runs. The finally removes it from cancelledOrderIds2
                // again.
                cancelledOrderIds2[context.ExitOrderId] = 0;
                pendingOrders[context.ExitOrderId] = context.ExitSnapshotState;
                orderLinkStore.SetCloseConid(context.ExitOrderId, request.ExitPlan.SymbolId);
                orderLinkStore.UpsertInFlight(context.ExitKey, request.ExitPlan.SymbolId, Resources.Messages.ET(), context.ExitOrderId);
                // The follow-up record keeps the expected volume, the covered entries, the
                // unfilled baseline and the surplus. The finally block searches for it again with
                // MatchesCloseOrder.
                orderLinkStore.SetFollowUp(new Trading.CloseOrder(
                    context.ExitOrderId,
                    request.ExitPlan.SymbolId,
                    (int)request.ExitPlan.ClosingSide,
                    context.ExpectedVolume,
                    context.OwnedEntries.Select(DelegateCache.Instance.ToOwnedEntryDto).ToArray(),
                    DateTime.UtcNow.Ticks,
                    context.RequestTicks,
                    request.IsFinal,
                    context.SurplusVolume,
                    null));
                // State is persisted after every registration and before any order is sent.
                SaveState();
                context.ExistingEvent = null;
                // The mutation-indeterminate signal is raised both before and after the
                // tracked-order refresh.
                RaiseMutationIndeterminate(request.ExitPlan.SymbolId);
                await RefreshTrackedOrdersAsync(request.CancelToken).ConfigureAwait(false);
                RaiseMutationIndeterminate(request.ExitPlan.SymbolId);

                // RunAsync receives only the 90-second timeout token, not request.CancelToken
                // directly.
                using (var timeout = CreateTimedCancellationSource(TimeSpan.FromSeconds(90)))
                {
                    try
                    {
                        // CloseFirst is set, and every step delegate except ProtectRemainderAsync
                        // is bound to this exit's context.
                        result = await Trading.ExitCloseHelpers.RunAsync(new Trading.ExitPlan<ProtoOAExecutionEvent>
                        {
                            CloseFirst = true,
                            SendCloseAsync = context.ExecuteAsync,
                            SettleCloseAsync = context.ExecuteCloseAsync,
                            AnswerWorkingAsync = context.BuildExecutionEventAsync,
                            FinishWithoutFillAsync = context.ExecuteWithEventAsync,
                            CancelProtectionAsync = context.NotifyExitAsync,
                            ProtectRemainderAsync = DelegateCache.Instance.ProtectRemainderAsync,
                            CompleteAsync = context.ResolveExecutionAsync
                        }, timeout.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        cancelledOrderIds2.TryRemove(context.ExitOrderId, out _);
                        // A reduction is considered only while a matching follow-up survives.
                        // Because the non-short-circuit | is used, both checks are always
                        // evaluated.
                        if (orderLinkStore.GetFollowUpsByConid(request.ExitPlan.SymbolId).Any(context.MatchesCloseOrder))
                        {
                            // An order missing from brokerOrdersById counts as not working.
                            var stillWorking = brokerOrdersById.TryGetValue(context.ExitOrderId, out var order) && !IsTerminalOrderStatus(order.Status);
                            var unfilledRemains = ids.Length != 0 && SumUnfilledByFamily(request.ExitPlan.SymbolId, ids).Values.Sum() > context.RequestTicks;
                            if (stillWorking | unfilledRemains) reductionOrderId = context.ExitOrderId;
                        }
                    }
                }
            }
            finally
            {
                gate.Release();
                // The reduction is scheduled after the semaphore is released but while the session
                // gate is still held. It also runs when RunAsync threw, in which case the
                // exception continues to propagate.
                if (reductionOrderId > 0) ScheduleReduction(reductionOrderId);
            }
        }

        // The result is whatever RunAsync returned.
        return result;
    }
}
