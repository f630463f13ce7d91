/*
 * Keeps a shared broker group's cached open orders and positions in line with broker reconcile
 * responses, and applies order execution events to that cache between reconciles. ApplyReconcile
 * keeps only open orders from the response. For event-driven groups it either keeps state that
 * events have already seeded or replays executions buffered before seeding, then stores the
 * snapshot and raises signals, all under the group's stateLock. TryApplyOpenOrderEvent buffers
 * events until seeding and upserts them into LastReconcile afterwards. ClaimOwnerApplication and
 * MarkOwnerEligible find a session's projection by key and owning session, update its flags, and
 * run projection processing after the lock is released.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void ApplyReconcile(PositionKey group, ProtoOAReconcileRes reconcile, DateTime requestedAtUtc, long authorityEpoch)
    {
        bool hadProjections = false;
        lock (group.stateLock)
        {
            // A changed invalidation epoch means the authority moved after the request was made,
            // so the reconcile is rejected before anything in the group is modified.
            if (group.AuthorityInvalidationEpoch != authorityEpoch)
            {
                throw new ReconcileStateException2(Localization.Messages.ReconcileAuthorityChanged());
            }

            var snapshot = new ProtoOAReconcileRes(reconcile);
            // The loop walks backwards so that RemoveAt does not shift the indexes still to be
            // visited.
            for (int index = snapshot.Order.Count - 1; index >= 0; index--)
            {
                if (!IsOpenOrder(snapshot.Order[index]))
                {
                    snapshot.Order.RemoveAt(index);
                }
            }

            if (group.UsesEventDrivenOrderState)
            {
                // Once seeded, the event-maintained orders in LastReconcile take priority over the
                // response, and the snapshot gets clones of the cached open orders.
                if (group.OpenOrderStateSeeded && group.LastReconcile != null)
                {
                    snapshot.Order.Clear();
                    snapshot.Order.Add(group.LastReconcile.Order.Where(IsOpenOrder).Select(order => order.Clone()));
                }
                else
                {
                    // Before seeding, events buffered while waiting are replayed in arrival order
                    // on top of the response, then the buffer is emptied.
                    foreach (var pending in group.PendingOpenOrderExecutions)
                    {
                        UpsertOrder(snapshot, pending);
                    }
                    group.PendingOpenOrderExecutions.Clear();
                }

                if (group.PositionStateSeeded && group.LastReconcile != null)
                {
                    // Seeded positions come from the per-symbol map, and only entries with trade
                    // data and positive volume are kept.
                    snapshot.Position.Clear();
                    snapshot.Position.Add(group.AccountPositionsBySymbol.Values
                        .Where(position => position.TradeData != null && position.TradeData.Volume > 0)
                        .Select(position => position.Clone()));
                }
                else
                {
                    // The map is rebuilt from the response, skipping positions whose symbol id is
                    // missing or zero and closed positions. Buffered position executions are then
                    // applied over it.
                    group.AccountPositionsBySymbol.Clear();
                    foreach (var position in snapshot.Position)
                    {
                        long symbolId = position.TradeData?.SymbolId ?? 0L;
                        if (symbolId > 0 && !IsClosedPosition(position))
                        {
                            group.AccountPositionsBySymbol[symbolId] = position.Clone();
                        }
                    }

                    foreach (var execution in group.PendingPositionExecutions)
                    {
                        ApplyPositionExecution(group, execution);
                    }
                    group.PendingPositionExecutions.Clear();
                    // This is read before SeedPositionProjections, so processing after the lock
                    // runs only if projections existed beforehand.
                    hadProjections = group.PositionProjections.Count > 0;
                    SeedPositionProjections(group, snapshot);
                }
            }

            group.LastReconcile = snapshot;
            group.LastReconcileStartedAtUtc = requestedAtUtc;
            group.LastReconcileAtUtc = DateTime.UtcNow;
            group.LastReconcileRequestCompletedAtUtc = group.LastReconcileAtUtc;
            group.LastReconcileAuthorityEpoch = authorityEpoch;
            // Both seeded flags are set even for groups that are not event-driven.
            group.OpenOrderStateSeeded = true;
            group.PositionStateSeeded = true;
            if (group.UsesEventDrivenOrderState)
            {
                SignalPositionStateSeeded(group);
            }
            SignalOrderStateChanged(group);
        }

        // The account figures refresh is scheduled outside the lock.
        if (group.ProviderId == Localization.Messages.PrimaryProviderId() || group.RetainedForOpenPositions)
        {
            this.ScheduleAccountFiguresRefresh();
        }

        if (hadProjections)
        {
            this.ProcessPositionProjections(group);
        }
    }

    /// <summary>
    /// Returns false only when the pre-seed buffer overflows and the event is dropped. Every other
    /// path returns true.
    /// </summary>
    private static bool TryApplyOpenOrderEvent(PositionKey group, ProtoOAExecutionEvent executionEvent)
    {
        ProtoOAOrder order = executionEvent.Order;
        if (order == null || order.OrderId <= 0 || !group.UsesEventDrivenOrderState)
        {
            return true;
        }

        lock (group.stateLock)
        {
            if (!group.OpenOrderStateSeeded || group.LastReconcile == null)
            {
                // The buffer is capped at 1024: with 1024 events already buffered, the next one
                // clears the buffer and unseeds the order state instead of being added.
                if (group.PendingOpenOrderExecutions.Count >= 1024)
                {
                    group.OpenOrderStateSeeded = false;
                    group.PendingOpenOrderExecutions.Clear();
                    SignalOrderStateChanged(group);
                    return false;
                }

                group.PendingOpenOrderExecutions.Add(executionEvent.Clone());
                // The revision also increases for buffered events, so waiters signalled here see
                // that a change happened.
                group.OpenOrderEventRevision++;
                SignalOrderStateChanged(group);
                return true;
            }

            UpsertOrder(group.LastReconcile, executionEvent);
            group.OpenOrderEventRevision++;
            group.LastReconcileAtUtc = DateTime.UtcNow;
            SignalOrderStateChanged(group);
            return true;
        }
    }

    /// <summary>
    /// Removes any entry with the event's order id or the id it replaces, then adds a clone only if
    /// the order is still open. For example, order 7 replacing order 5 removes both 5 and 7 and
    /// re-adds 7 if it is open, while a closed order simply disappears.
    /// </summary>
    private static void UpsertOrder(ProtoOAReconcileRes snapshot, ProtoOAExecutionEvent executionEvent)
    {
        ProtoOAOrder order = executionEvent.Order;
        if (order == null || order.OrderId <= 0)
        {
            return;
        }

        long orderId = order.OrderId;
        long? replacedOrderId = GetReplacedOrderId(order);
        for (int index = snapshot.Order.Count - 1; index >= 0; index--)
        {
            long existingOrderId = snapshot.Order[index].OrderId;
            if (existingOrderId == orderId || (replacedOrderId.HasValue && existingOrderId == replacedOrderId.Value))
            {
                snapshot.Order.RemoveAt(index);
            }
        }

        if (IsOpenOrder(order))
        {
            snapshot.Order.Add(order.Clone());
        }
    }

    /// <summary>
    /// Returns null, not a task, when there is no projection key, no shared broker key, no known or
    /// event-driven group, or no matching projection. Otherwise it records success only when
    /// failure is null and returns that projection's Settled task.
    /// </summary>
    private Task<bool> ClaimOwnerApplication(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent, string failure)
    {
        string projectionKey = BuildProjectionKey(executionEvent);
        if (projectionKey == null
            || string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            || !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var group)
            || !group.UsesEventDrivenOrderState)
        {
            return null;
        }

        Task<bool> settled = null;
        lock (group.stateLock)
        {
            foreach (PositionProjection projection in group.PositionProjections)
            {
                if (!string.Equals(projection.ProjectionKey, projectionKey, StringComparison.Ordinal)
                    || !string.Equals(projection.OwningSessionId, session.Id, StringComparison.Ordinal))
                {
                    continue;
                }

                // Only the first matching projection is updated, because the loop breaks after it.
                projection.OwnerApplicationCompleted = failure == null;
                projection.OwnerApplicationFailure = failure;
                settled = projection.Settled.Task;
                break;
            }
        }

        if (settled != null)
        {
            // Projection processing runs after the lock is released, and only when a projection
            // was found.
            this.ProcessPositionProjections(group);
        }

        return settled;
    }

    /// <summary>
    /// Unlike ClaimOwnerApplication, this does not require the group to use event-driven order
    /// state.
    /// </summary>
    private void MarkOwnerEligible(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent)
    {
        string projectionKey = BuildProjectionKey(executionEvent);
        if (projectionKey == null
            || string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            || !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var group))
        {
            return;
        }

        bool marked = false;
        lock (group.stateLock)
        {
            foreach (PositionProjection projection in group.PositionProjections)
            {
                if (!string.Equals(projection.ProjectionKey, projectionKey, StringComparison.Ordinal)
                    || !string.Equals(projection.OwningSessionId, session.Id, StringComparison.Ordinal))
                {
                    continue;
                }

                projection.OwnerApplicationEligible = true;
                // Flagging the group as having pending work lets the ProcessPositionProjections
                // call below pick up the newly eligible projection.
                MarkProjectionWorkPending(group);
                marked = true;
                break;
            }
        }

        if (marked)
        {
            this.ProcessPositionProjections(group);
        }
    }
}
