/*
 * Amends the stop-loss and take-profit protection of one position by cancelling, modifying and
 * re-submitting its exit orders. It checks preconditions, connects, takes the owner's request gate
 * and syncs broker state. It then resolves the owned entries by one of three paths, checks every
 * resulting level and builds a submission plan with OrderFillCalculator. Broker mutations follow
 * in a fixed order: cancels, then modifications, then added legs. The session scope holds the
 * growing set of cancelled order ids and the mutation callback, which runs before each cancel and
 * each add and from inside each modify request, and the method ends by reporting an OrderReplaced
 * event for the refreshed position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Core.LiveBroker;
using Trading;

namespace WELVORO.InteractiveBrokers;

/// <summary>
/// Interactive Brokers implementation of the live-broker adapter contract using the Web API.
/// </summary>
public sealed partial class InteractiveBrokersClient :
    ILiveBrokerAccountPositions,
    ILiveBrokerAccountValuesSource,
    ILiveBrokerEquityHistorySource,
    IInteractiveBrokersClient,
    IDisposable,
    IInteractiveBrokersProtectedOrders,
    ILiveBrokerPositionProtectionCapabilities,
    ILiveBrokerPositionUnrealizedPnlSource,
    ILiveBrokerProtectionOrderSource,
    ILiveBrokerNativeProtectionExecutionSource,
    ILiveBrokerExecutionFeeSource,
    ILiveBrokerOwnedPositionReduction<ProtoOAExecutionEvent, ProtoOATradeSide>,
    ILiveBrokerOwnedProtectionAmend<ProtoOAExecutionEvent>,
    ILiveBrokerOwnedExitOrderProbe,
    ILiveBrokerProtectionResizePolicy,
    ILiveBrokerCapabilityGate
{
    private sealed partial class AmendProtectionState
    {
        /// <summary>
        /// Runs the whole amend under the request gate and returns the event built by the owner's
        /// ProcessExecution; onMutation lets the caller observe each mutating step before it is
        /// sent.
        /// </summary>
        public async Task<ProtoOAExecutionEvent> ExecuteAsync(Action onMutation)
        {
            // Shared by the closures below, which read its cancelled-id set and invoke its
            // callback.
            var session = new AmendProtectionScope { Holder = this, Callback = onMutation };

            Owner.ThrowIfDisposed();
            if (!Owner.SupportsAmendPositionProtection)
                throw new NotSupportedException(Resources.Messages.qr());

            // Asking to clear a level and to set the same level in one call is contradictory and
            // is rejected before any network work.
            if ((ClearStopLoss && StopLoss.HasValue) || (ClearTakeProfit && TakeProfit.HasValue))
                throw new ArgumentException(Resources.Messages.qS());

            await Owner.ConnectAsync(CancellationToken).ConfigureAwait(false);
            // The gate is released only in the finally block at the end, so every exit after this
            // point, including exceptions, frees it.
            await Owner.RequestGate.WaitAsync(CancellationToken).ConfigureAwait(false);
            try
            {
                // True only when at least one level is cleared and no new level is given.
                // ClearStopLoss=true with both prices null gives true; ClearStopLoss=true with
                // TakeProfit=1.2 gives false.
                var isFinal = (ClearStopLoss | ClearTakeProfit) && !StopLoss.HasValue && !TakeProfit.HasValue;

                if (isFinal)
                    await Owner.DrainEventsAsync(CancellationToken).ConfigureAwait(false);
                else
                    await Owner.FlushOrdersAsync(CancellationToken, PositionId).ConfigureAwait(false);

                // Explicit OrderIds take precedence; otherwise every order link stored for this
                // conid is used, with no side filter.
                IReadOnlyList<long> orderIds = OrderIds
                    ?? Owner.orderLinkStore.GetLinksByConid(PositionId, null)
                        .Select(DelegateCache.Instance.GetDefinitionEntryId)
                        .ToArray();

                // These orders are cancelled before positions and the contract are read.
                await Owner.CancelOrdersAsync(PositionId, orderIds, CancellationToken).ConfigureAwait(false);

                var positions = await Owner.GetPositionsAsync(CancellationToken).ConfigureAwait(false);
                // SingleOrDefault yields null when no position matches and throws if more than one
                // does.
                var position = positions.SingleOrDefault(IsPosition);

                var snapshot = await Owner.GetContractAsync(PositionId, CancellationToken).ConfigureAwait(false);
                Owner.EnsureSupported(snapshot);
                InteractiveBrokersClient.ValidateAssetClass(snapshot);

                ProtoOATradeSide direction;
                LiveBrokerOwnedEntry[] ownedEntries;

                // Three ways to find the owned entries: explicit order ids, the open position, or,
                // for a final clear only, the stored brackets that have a filled child.
                if (OrderIds != null)
                {
                    var cancelContext = new CancelContext { Context = session };

                    // Each requested id is looked up, and ids with no defined entry are dropped.
                    var brackets = OrderIds
                        .Select(FindEntry)
                        .Where(DelegateCache.Instance.IsDefined)
                        .Select(DelegateCache.Instance.ReturnSelf)
                        .ToArray();
                    var sides = brackets
                        .Select(DelegateCache.Instance.GetSide)
                        .Distinct()
                        .ToArray();

                    // At least one bracket must be found and all of them must share one trade
                    // side.
                    if (brackets.Length == 0 || sides.Length != 1)
                        throw new InvalidOperationException(Resources.Messages.qs());

                    foreach (var bracket in brackets)
                    {
                        // An entry that is accepted but has executed nothing has no position to
                        // protect, so the amend is refused.
                        if (Owner.trackedOrders.TryGetValue(bracket.EntryOrderId, out var entryOrder)
                            && entryOrder.Status == ProtoOAOrderStatus.OrderStatusAccepted
                            && entryOrder.ExecutedVolume <= 0L)
                        {
                            throw new InvalidOperationException(Resources.Messages.qT());
                        }
                    }

                    direction = (ProtoOATradeSide)sides[0];
                    // ToDictionary throws if OwnedEntries repeats an order id; a null OwnedEntries
                    // yields an empty map.
                    cancelContext.FilledVolumes = (OwnedEntries ?? Array.Empty<LiveBrokerOwnedEntry>())
                        .ToDictionary(DelegateCache.Instance.GetOwnedOrderId, DelegateCache.Instance.GetOwnedFilledVolume);

                    // Sorting the ids makes entries come out in ascending order id order whatever
                    // order the caller passed.
                    ownedEntries = OrderIds
                        .Order()
                        .Select(cancelContext.ResolveEntry)
                        .ToArray();
                }
                else if (position != null)
                {
                    direction = position.TradeData.TradeSide;

                    // Only this side's links whose entry is active and that still have open exits
                    // become owned entries.
                    ownedEntries = Owner.orderLinkStore.GetLinksByConid(PositionId, (int)direction)
                        .Where(IsEntryActive)
                        .Select(ToOwnedEntry)
                        .Where(HasOpenExits)
                        .OrderBy(DelegateCache.Instance.GetOwnedEntryId)
                        .ToArray();
                }
                else
                {
                    // With no open position, only a pure clear may go on, since there is no volume
                    // to attach new levels to.
                    if (!isFinal)
                        throw new InvalidOperationException(Resources.Messages.qU());

                    var brackets = Owner.orderLinkStore.GetLinksByConid(PositionId, null)
                        .Where(HasFilledChild)
                        .ToArray();
                    var sides = brackets
                        .Select(DelegateCache.Instance.GetDefinitionSide)
                        .Distinct()
                        .ToArray();

                    if (brackets.Length == 0 || sides.Length != 1)
                        throw new InvalidOperationException(Resources.Messages.qU());

                    direction = (ProtoOATradeSide)sides[0];
                    ownedEntries = brackets
                        .Select(BuildOwnedEntry)
                        .OrderBy(DelegateCache.Instance.GetOwnedKey)
                        .ToArray();

                    // No position is open, so the holder volume is forced to zero rather than left
                    // for the default below.
                    HolderVolume = 0L;
                }

                if (ownedEntries.Length == 0)
                    throw new InvalidOperationException(Resources.Messages.qt());

                // Unless it was already set, this defaults to the open position's volume, or to
                // zero when no position is open.
                HolderVolume ??= position?.TradeData.Volume ?? 0L;

                var entryIds = ownedEntries
                    .Select(DelegateCache.Instance.GetOwnedIdentifier)
                    .ToArray();
                // legs and fees are gathered for exactly the resolved entries and feed both the
                // checks and the plan.
                var legs = Owner.CollectProtectiveOrders(PositionId, entryIds);
                var fees = Owner.CalculatePositionFees(PositionId, entryIds);

                // Checks every entry's effective levels before anything is mutated. A cleared
                // level is null; otherwise the requested price wins, else the existing leg's price
                // if eligible. With StopLoss null, ClearStopLoss false and an eligible primary at
                // 1.05, stopLoss is 1.05.
                foreach (var entry in ownedEntries)
                {
                    var match = new EntryMatchClosure { Entry = entry };
                    var entryLegs = legs.Where(match.Matches).ToArray();
                    var primary = entryLegs.FirstOrDefault(DelegateCache.Instance.IsPrimaryRole);
                    var secondary = entryLegs.FirstOrDefault(DelegateCache.Instance.IsSecondaryRole);

                    double? stopLoss = ClearStopLoss
                        ? null
                        : StopLoss ?? (OrderFillCalculator.IsEligibleOrder(primary) ? primary.Price : null);

                    double? takeProfit = ClearTakeProfit
                        ? null
                        : TakeProfit ?? (OrderFillCalculator.IsEligibleOrder(secondary) ? secondary.Price : null);

                    Owner.ValidateProtectionLevels(snapshot, direction, stopLoss, takeProfit, null);
                }

                var trailingBiases = Owner.orderLinkStore.GetAllocatedVolumes(entryIds, 0L);
                // The plan splits the work into orders to cancel, legs to modify in place and legs
                // to add.
                var plan = OrderFillCalculator.BuildSubmissionSummary(
                    ownedEntries,
                    fees,
                    HolderVolume,
                    legs,
                    StopLoss,
                    TakeProfit,
                    ClearStopLoss,
                    ClearTakeProfit,
                    Owner.configuration.ResizeProtectionAfterOutsideTrade,
                    trailingBiases);

                // A final clear that still adds legs flushes this position's orders again, as the
                // earlier step only drained events.
                if (isFinal && plan.AddLegs.Length != 0)
                    await Owner.FlushOrdersAsync(CancellationToken, PositionId).ConfigureAwait(false);

                var cancelIds = plan.CancelOrderIds.ToList();
                // Seeding the set here lets later Add calls report whether an id is already queued
                // for cancellation.
                session.OrderIds = cancelIds.ToHashSet();
                // A mutable copy, because modify legs absorbed into replacements below are removed
                // from it.
                var exits = plan.ModifyLegs.ToList();

                var pendingExits = new Dictionary<long, List<ReplacementOrder>>();
                var exitVolumes = new Dictionary<long, List<(long OrderId, long FilledVolume)>>();

                // Added legs are grouped by entry id, so each entry gets one replacement list and
                // one fill baseline.
                foreach (var group in plan.AddLegs.GroupBy(DelegateCache.Instance.GetKindEntryId))
                {
                    var filter = new GroupedOrderFilter { Context = session };
                    filter.Group = group;
                    var replacements = filter.Group.Select(DelegateCache.Instance.ToLevel).ToList();

                    // Records a baseline for each filled leg, the larger of its reported fill and
                    // the owner's executed volume, so fills arriving during the amend can be
                    // subtracted later.
                    foreach (var filledOrder in legs.Where(filter.MatchesFilledOrder))
                    {
                        if (!exitVolumes.TryGetValue(filter.Group.Key, out var filledVolumes))
                            exitVolumes[filter.Group.Key] = filledVolumes = new List<(long OrderId, long FilledVolume)>();

                        filledVolumes.Add((filledOrder.OrderId, Math.Max(filledOrder.FilledVolume, Owner.GetExecutedVolume(filledOrder.OrderId))));
                    }

                    // Each unfilled leg of the entry is cancelled and reissued as part of the
                    // replacement set.
                    var unfilledOrders = legs.Where(filter.MatchesUnfilledOrder).ToArray();
                    foreach (var unfilledOrder in unfilledOrders)
                    {
                        var context = new OrderContext { Position = unfilledOrder };

                        if (!OrderFillCalculator.IsEligibleOrder(context.Position))
                        {
                            throw new InvalidOperationException(
                                $"{Resources.Messages.CW()}{context.Position.OrderId}{Resources.Messages.qv()}{context.Position.OrderType}{Resources.Messages.qu()}{filter.Group.Key}{Resources.Messages.qV()}");
                        }

                        double price;
                        long volume;
                        // If the plan also modifies this order, its price and remaining volume win
                        // and the leg is dropped from exits so it is not modified separately.
                        // TotalVolume 100 with FilledVolume 30 gives 70; FilledVolume 120 gives 0.
                        var legIndex = exits.FindIndex(context.MatchesOrder);
                        if (legIndex < 0)
                        {
                            price = context.Position.Price.Value;
                            volume = context.Position.OpenVolume;
                        }
                        else
                        {
                            var modifyLeg = exits[legIndex];
                            price = modifyLeg.Price;
                            volume = Math.Max(0L, modifyLeg.TotalVolume - context.Position.FilledVolume);
                            exits.RemoveAt(legIndex);
                        }

                        // HashSet.Add returns false for an id already queued, keeping cancelIds
                        // free of duplicates.
                        if (session.OrderIds.Add(context.Position.OrderId))
                            cancelIds.Add(context.Position.OrderId);

                        if (!exitVolumes.TryGetValue(filter.Group.Key, out var volumes))
                            exitVolumes[filter.Group.Key] = volumes = new List<(long OrderId, long FilledVolume)>();

                        volumes.Add((context.Position.OrderId, Math.Max(context.Position.FilledVolume, Owner.GetExecutedVolume(context.Position.OrderId))));

                        // A leg with nothing left to cover is cancelled but not replaced.
                        if (volume > 0L)
                            replacements.Add(new ReplacementOrder(context.Position.Role, price, volume));
                    }

                    pendingExits[filter.Group.Key] = replacements;
                }

                // Volume and order type of every modify and replacement leg are validated before
                // the first cancel is sent.
                foreach (var exit in exits)
                {
                    // The leg's role is mapped to one of two role values for the order-type check.
                    var role = exit.Role == Resources.Messages.CU() ? Resources.Messages.Cu() : Resources.Messages.Cv();
                    InteractiveBrokersClient.ValidateVolume(exit.TotalVolume, snapshot);
                    InteractiveBrokersClient.ValidateOrderType(exit.TotalVolume, snapshot, role);
                }

                foreach (var replacement in pendingExits.Values.SelectMany(DelegateCache.Instance.AsLevelSequence))
                {
                    var role = replacement.Role == Resources.Messages.CU() ? Resources.Messages.Cu() : Resources.Messages.Cv();
                    InteractiveBrokersClient.ValidateVolume(replacement.Volume, snapshot);
                    InteractiveBrokersClient.ValidateOrderType(replacement.Volume, snapshot, role);
                }

                // Cancels go first, so superseded orders are withdrawn before any modification or
                // addition.
                foreach (var cancelId in cancelIds)
                {
                    session.Callback();
                    await Owner.CancelPendingOrderAsync(cancelId, CancellationToken).ConfigureAwait(false);
                }

                // Protective exits trade against the position, so they use the opposite side.
                var side = InteractiveBrokersClient.OppositeTradeSide(direction);

                foreach (var exit in exits)
                {
                    var modify = new ModifyContext { Context = session, Target = exit };
                    var account = new AccountContext();
                    account.Predicate = modify;
                    account.Completed = false;

                    var role = modify.Target.Role == Resources.Messages.CU() ? Resources.Messages.Cu() : Resources.Messages.Cv();
                    // Falls back to a fixed label when the owner has none stored for the order id.
                    var label = Owner.orderLabelsById.TryGetValue(modify.Target.OrderId, out var knownLabel)
                        ? knownLabel
                        : Resources.Messages.Oc();

                    var payload = new Dictionary<string, object>
                    {
                        [Resources.Messages.dF()] = Owner.AccountCode,
                        [Resources.Messages.DG()] = PositionId,
                        [Resources.Messages.fK()] = role,
                        [Resources.Messages.dG()] = InteractiveBrokersClient.TradeSideToCode(side),
                        [Resources.Messages.dl()] = InteractiveBrokersClient.FromProviderPrice(modify.Target.TotalVolume, snapshot),
                        [Resources.Messages.Dl()] = modify.Target.Price,
                        [Resources.Messages.MN()] = label
                    };

                    // The client order id is included only when the owner has recorded one for
                    // this order.
                    if (Owner.clientIdsByOrderId.TryGetValue(modify.Target.OrderId, out var clientOrderId))
                        payload[Resources.Messages.Fi()] = clientOrderId;

                    try
                    {
                        // account.RunCallback is passed to the request, and the catch below reads
                        // account.Completed to classify a failure.
                        using var document = await Owner.SendRequestAsync(
                            $"{Resources.Messages.MO()}{Uri.EscapeDataString(Owner.AccountCode)}{Resources.Messages.Mo()}{modify.Target.OrderId}",
                            payload,
                            CancellationToken,
                            account.RunCallback).ConfigureAwait(false);

                        await Owner.HandleExecutionEventAsync(document.RootElement, CancellationToken).ConfigureAwait(false);
                    }
                    catch (InteractiveBrokersApiException exception)
                    {
                        // Failures already marked as rejected keep that mark. Otherwise a failure
                        // before the callback completed, or one judged not sent, is marked not
                        // sent, and a refusal is marked rejected.
                        if (!LiveBrokerExceptionData.IsSubmissionRejected(exception))
                        {
                            if (!account.Completed || InteractiveBrokersClient.IsNotSentException(exception))
                                LiveBrokerExceptionData.MarkSubmissionNotSent(exception);
                            else if (InteractiveBrokersClient.IsRefusalException(exception))
                                LiveBrokerExceptionData.MarkSubmissionRejected(exception);
                        }

                        // The exception always propagates; the gate is still released by the
                        // finally block.
                        throw;
                    }

                    // Waits until the broker reports an order that the modify context accepts as
                    // matching the new target.
                    var order = await Owner.WaitForOrderAsync(
                        modify.Target.OrderId,
                        modify.IsMatchingOrder,
                        Resources.Messages.qW(),
                        CancellationToken).ConfigureAwait(false);

                    // The confirmed order is turned into an OrderReplaced event and passed to the
                    // owner's ProcessExecution.
                    var replacedEvent = await Owner.ReducePositionAsync(order, ProtoOAExecutionType.OrderReplaced, CancellationToken).ConfigureAwait(false);
                    Owner.ProcessExecution(replacedEvent);
                }

                foreach (var (entryId, entryReplacements) in pendingExits)
                {
                    var replacements = entryReplacements;

                    // Volume executed since the baseline is taken out of the replacements. A leg
                    // with baseline 30 that has now executed 50 removes 20.
                    if (exitVolumes.TryGetValue(entryId, out var volumes))
                    {
                        var pnl = new PnlContext();
                        pnl.VolumeToRemove = 0L;

                        foreach (var (orderId, filledVolume) in volumes)
                            pnl.VolumeToRemove = checked(pnl.VolumeToRemove + Math.Max(0L, Owner.GetExecutedVolume(orderId) - filledVolume));

                        if (pnl.VolumeToRemove > 0L)
                        {
                            replacements = entryReplacements
                                .Select(pnl.ReduceVolume)
                                .Where(DelegateCache.Instance.HasVolume)
                                .ToList();

                            // If the executions used up every replacement, nothing is submitted
                            // for this entry.
                            if (replacements.Count == 0)
                                continue;
                        }
                    }

                    // Label and comment of the stored bracket are carried over when a link exists;
                    // otherwise both are null.
                    var bracket = Owner.orderLinkStore.TryGetLink(entryId, out var foundBracket) ? foundBracket : null;

                    session.Callback();
                    await Owner.AmendProtectionAsync(
                        snapshot,
                        entryId,
                        direction,
                        bracket?.Label,
                        bracket?.Comment,
                        replacements,
                        CancellationToken).ConfigureAwait(false);
                }

                // Positions are read again so the returned event reflects the state after every
                // mutation.
                var finalPositions = await Owner.GetPositionsAsync(CancellationToken).ConfigureAwait(false);
                // With no position left, as after a final clear, a position is created from the id
                // and direction.
                var finalPosition = finalPositions.SingleOrDefault(MatchesPositionId)
                    ?? InteractiveBrokersClient.CreatePosition(PositionId, direction);

                return Owner.ProcessExecution(new ProtoOAExecutionEvent
                {
                    ExecutionType = ProtoOAExecutionType.OrderReplaced,
                    Position = finalPosition
                });
            }
            finally
            {
                // Releases the gate on every path, matching the wait before the try.
                Owner.RequestGate.Release();
            }
        }
    }
}
