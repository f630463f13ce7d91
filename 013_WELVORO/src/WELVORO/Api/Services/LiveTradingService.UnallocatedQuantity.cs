/*
 * Works out, for a live trading session, three things. It decides whether a position is still
 * inside the broker's fill-acknowledgement window. It finds how much of a requested quantity is
 * left unallocated once accounting groups, sibling sessions and the broker net position are
 * counted. It maps a pending-order amend's broker order id onto the live local id. The unallocated
 * figure comes from gathering signed lot allocations per group under non-blocking gates, passing
 * them to ReduceRemainingQuantity, then cutting the result by lots reserved for protection targets
 * or pending orders. A busy group or a contended gate makes it return false at once instead of
 * waiting.
 */
using WELVORO.Api.Models;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Returns true when the session is active, or when the position is within the broker's
    /// fill-protection acknowledgement window; force restarts that window at the current time.
    /// </summary>
    private bool CheckAcknowledgementWindow(LiveSessionEntry session, long positionId, string action, bool force = false)
    {
        if (TouchActiveSession(session, positionId))
        {
            return true;
        }

        // A missing broker client or a non-positive latency means there is no window to grant.
        var latencyMs = session.BrokerClient?.EntryProtectionCapabilities.FillProtectionAcknowledgementMs ?? 0;
        if (latencyMs <= 0)
        {
            return false;
        }

        if (positionId <= 0L)
        {
            return false;
        }

        var utcNow = DateTime.UtcNow;
        // Without force, GetOrAdd keeps the first start time, so repeated calls count down one
        // window; with latency 500 ms, a first call at t=0 and a call at t=200 leave 300 ms.
        var windowStartUtc = force
            ? session.PositionFillLatencyExemptUntilUtc[positionId] = utcNow
            : session.PositionFillLatencyExemptUntilUtc.GetOrAdd(positionId, utcNow);
        var remainingWindow = windowStartUtc.AddMilliseconds(latencyMs) - utcNow;
        if (remainingWindow <= TimeSpan.Zero)
        {
            return false;
        }

        // Only the first grant for a position logs and arms protection; later calls inside the
        // window just return true.
        if (!session.RecentlyExemptedPositionIds.TryAdd(positionId, 0))
        {
            return true;
        }

        Logger.LogInformation(
            "Provider fill-latency exemption granted for session {SessionId}, position {PositionId}, {Action}. broker={Broker}, windowMs={WindowMs}",
            session.Id,
            positionId,
            action,
            GetBrokerKey(session),
            latencyMs);
        // Protection is armed for the time left in the window, not the full latency.
        ArmPositionFillProtection(session, positionId, remainingWindow);
        return true;
    }

    /// <summary>
    /// Returns false when the figure cannot be computed now: a future-dated fill event, a busy
    /// group, a contended gate or an unknown allocation. The remaining value starts as quantity.
    /// </summary>
    private bool CalculateUnallocatedQuantity(
        LiveSessionEntry session,
        decimal requestedSignedAmount,
        decimal quantity,
        DateTime now,
        out decimal remaining)
    {
        remaining = quantity;
        var allocations = new List<decimal?>();
        var reservedLots = 0m;
        // A fill event stamped after now means broker state is newer than this calculation.
        if (session.LastBrokerFillEventAtUtc is { } lastBrokerFillEventAtUtc
            && lastBrokerFillEventAtUtc > now)
        {
            return false;
        }

        var signedDirection = Math.Sign(requestedSignedAmount);
        foreach (var group in EnumerateSessionAccountingGroups(session))
        {
            // Groups that need a broker-backed allocation but have none, or a zero one, add
            // nothing.
            if (RequiresBrokerBackedAllocation(group)
                && (group.BrokerBackedVirtualAllocation is not { } existingAllocation
                    || existingAllocation.SignedQuantityLots == 0m))
            {
                continue;
            }

            bool fillInProgress;
            lock (group.FillStateSync)
            {
                fillInProgress = group.IsApplyingFill || group.InFlightFills.Count > 0;
            }

            var hasPendingPositionUpdate = group.PendingPositionUpdates.Keys
                .Any(positionId => IsPositionUpdatePending(group, positionId));
            // A group counts as busy while a fill is applying or in flight, its own fill event is
            // future-dated, or execution events are still queued.
            var groupBusy = fillInProgress
                || (group.LastBrokerFillEventAtUtc is { } groupFillEventAtUtc && groupFillEventAtUtc > now)
                || !group.QueuedExecutionEvents.IsEmpty;
            if (groupBusy || hasPendingPositionUpdate)
            {
                return false;
            }

            // TryEnter yields false instead of blocking; the finally blocks release both gates
            // even on the early return further in.
            if (!Monitor.TryEnter(group.AllocationGate))
            {
                return false;
            }

            try
            {
                var signedLots = group.BrokerBackedVirtualAllocation?.SignedQuantityLots;
                // A null allocation is still added, which makes ReduceRemainingQuantity, and so
                // this method, return false.
                allocations.Add(signedLots);
                var protectedLots = 0m;
                var pendingLots = 0m;
                // Reservations count only when the group holds lots in the requested direction.
                if (signedLots is { } lots
                    && lots != 0m
                    && Math.Sign(lots) == signedDirection)
                {
                    foreach (var (targetDirection, targetQuantity) in group.BrokerProtectionTargets.Values)
                    {
                        if (targetDirection == signedDirection && targetQuantity > 0m)
                        {
                            protectedLots += targetQuantity;
                        }
                    }

                    // Capped at the group's own size; lots of 4 with same-direction targets of 3
                    // and 2 reserve 4, not 5.
                    protectedLots = Math.Min(protectedLots, Math.Abs(lots));
                    if (group.Engine is not null)
                    {
                        if (!Monitor.TryEnter(group.EngineGate))
                        {
                            return false;
                        }

                        try
                        {
                            var orderDirection = signedDirection > 0 ? OrderDirection.Buy : OrderDirection.Sell;
                            var quantityContract = GetQuantityContract(group);
                            var targetSymbol = GetTargetSymbol(group);
                            pendingLots = group.Engine.Orders.PendingOrders
                                .Where(order => order.Direction == orderDirection && order.Symbol == targetSymbol)
                                .Sum(order => ToBrokerLots(quantityContract, order.RemainingQuantity));
                            pendingLots = Math.Min(pendingLots, Math.Abs(lots));
                        }
                        finally
                        {
                            Monitor.Exit(group.EngineGate);
                        }
                    }
                }

                // Protection targets and pending orders may cover the same lots, so the larger is
                // taken rather than their sum.
                reservedLots += Math.Max(protectedLots, pendingLots);
            }
            finally
            {
                Monitor.Exit(group.AllocationGate);
            }
        }

        if (!string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            && sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var sharedState))
        {
            foreach (var sibling in GetSessionsForSymbol(sharedState, session.BrokerSymbolId))
            {
                // The session itself is skipped here because its groups were read above.
                if (ReferenceEquals(sibling, session))
                {
                    continue;
                }

                allocations.Add(sibling.BrokerBackedVirtualAllocation?.SignedQuantityLots);
            }
        }

        // An unknown broker net position is left out rather than failing the call.
        if (GetBrokerNetPositionLots(session) is { } brokerNetLots)
        {
            allocations.Add(brokerNetLots);
        }

        if (!ReduceRemainingQuantity(quantity, requestedSignedAmount, allocations, out remaining))
        {
            return false;
        }

        // Reserved lots shrink the result while keeping its sign; remaining 7, direction +1 and
        // reserved 3 give 4, while reserved 10 gives 0.
        if (reservedLots > 0m
            && remaining != 0m
            && Math.Sign(remaining) == signedDirection)
        {
            var unreservedLots = Math.Max(0m, Math.Abs(remaining) - reservedLots);
            remaining = unreservedLots == 0m ? 0m : signedDirection * unreservedLots;
        }

        return true;
    }

    internal static bool ReduceRemainingQuantity(
        decimal quantity,
        decimal requestedSignedAmount,
        IEnumerable<decimal?> allocations,
        out decimal remaining)
    {
        remaining = quantity;
        var signedDirection = Math.Sign(requestedSignedAmount);
        foreach (var allocation in allocations)
        {
            // One unknown allocation makes the whole result unusable.
            if (allocation is not { } allocationLots)
            {
                return false;
            }

            // Only allocations opposite to the request are subtracted; quantity 5, request +3 and
            // allocations -2 and +4 give 5 - (-2) = 7. A zero request matches no allocation,
            // leaving quantity unchanged.
            if (allocationLots != 0m && Math.Sign(allocationLots) == -signedDirection)
            {
                remaining -= allocationLots;
            }
        }

        return true;
    }

    /// <summary>
    /// Rewrites an amend's broker order id to the matching live local order id, throwing when the
    /// mapping is ambiguous or invalid.
    /// </summary>
    private PendingOrderAmendRequestedEvent ApplyBrokerOrderId(
        LiveSessionEntry session,
        PendingOrderAmendRequestedEvent evt)
    {
        var localOrderId = FindLocalOrderId(session, evt.BrokerOrderId);
        // When the event does not say which id it carries, a broker id that also equals some open
        // order's local id cannot be rebound without losing which order it meant.
        if (evt.UsesLocalOrderId is null
            && localOrderId != evt.BrokerOrderId
            && session.OpenOrders.Values.Any(order => order.LocalOrderId == evt.BrokerOrderId))
        {
            throw new InvalidOperationException(
                $"Broker order id {evt.BrokerOrderId} is also a live local order id; broker identity must not be rebound lossily.");
        }

        if (evt.UsesLocalOrderId == true && localOrderId is not > 0L)
        {
            throw new InvalidOperationException(
                $"Live order {evt.BrokerOrderId} has invalid broker order id.");
        }

        // A null, non-positive or identical local id leaves the event unchanged.
        if (localOrderId is not > 0L || localOrderId == evt.BrokerOrderId)
        {
            return evt;
        }

        Logger.LogInformation(
            "Rebound live pending-order amend for session {SessionId}: broker order {BrokerOrderId} -> live order {LocalOrderId}.",
            session.Id,
            evt.BrokerOrderId,
            localOrderId.Value);

        // The record is copied with only BrokerOrderId replaced.
        return evt with { BrokerOrderId = localOrderId.Value };
    }
}
