/*
 * Checks live trading sessions against what the broker reports. ReconcileReflectedDeals matches
 * the broker's reflected deals against a baseline snapshot and against the engine's pending
 * orders, holding the engine gate, and throws ReconcileStateException on any mismatch.
 * ReconcileAccount adds up net quantities for the session's broker key and symbol, plus sibling,
 * detached and unassigned quantity, and compares the total with the last broker snapshot. It
 * reports a leftover difference only after a grace period. TrySyncBrokerPosition pushes a broker
 * quantity and average price into one engine under a timed lock and publishes the position on
 * success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
    : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Verifies that the deals reflected by the broker agree with the reconciliation baseline
    /// and that every awaited fill on a pending order is covered. Throws when they disagree.
    /// </summary>
    private static void ReconcileReflectedDeals(
        LiveSessionEntry session,
        ReconciliationSnapshot snapshot,
        IReadOnlyList<ProtoOADeal>? reflectedDeals = null)
    {
        // With no reflected deals, no outstanding awaited fill can be covered, so the call fails
        // before the engine is even checked.
        if ((reflectedDeals == null || reflectedDeals.Count == 0) && !session.AwaitedFillQuantities.IsEmpty)
            throw new ReconcileStateException();
        if (session.Engine == null)
            return;

        // Keyed by deal id, so TryAdd keeps the first copy of a repeated deal and its volume is
        // counted once in the sum below.
        var unappliedDeals = new Dictionary<long, ProtoOADeal>();
        foreach (var deal in reflectedDeals ?? Array.Empty<ProtoOADeal>())
        {
            var fingerprint = BuildFillSnapshot(deal, Localization.Messages.ReflectedDealSource());
            // Every reflected deal must have an identical baseline fingerprint; an unknown or
            // changed deal aborts the whole reconcile.
            if (!snapshot.BaselineFillFingerprints.TryGetValue(deal.DealId, out var baseline) || baseline != fingerprint)
                throw new ReconcileStateException();
            // Applied deals are skipped so their volume is not added on top of
            // order.FilledQuantity a second time.
            if (IsFillAlreadyApplied(session, fingerprint))
                continue;
            unappliedDeals.TryAdd(deal.DealId, deal);
        }

        lock (session.EngineGate)
        {
            var pendingOrders = session.Engine!.Orders.PendingOrders;
            // Each awaited fill must belong to an order the engine still lists as pending.
            if (session.AwaitedFillQuantities.Keys.Any(orderId => pendingOrders.All(order => order.Id != orderId)))
                throw new ReconcileStateException();

            foreach (var order in pendingOrders)
            {
                // An order without a tracked broker id cannot be matched to deals; that is allowed
                // only when no fill is awaited for it.
                if (!session.TrackedOrders.TryGetValue(order.Id, out var trackedOrder)
                    || trackedOrder.CTraderOrderId is not long brokerOrderId)
                {
                    if (session.AwaitedFillQuantities.ContainsKey(order.Id))
                        throw new ReconcileStateException();
                    continue;
                }

                // Each baseline fill for this broker order must be either in this batch of
                // unapplied deals or already applied; a fill that is neither has gone missing.
                if (snapshot.BaselineFillFingerprints.Values.Any(fingerprint =>
                        fingerprint.OrderId == brokerOrderId
                        && !unappliedDeals.ContainsKey(fingerprint.DealId)
                        && !IsFillAlreadyApplied(session, fingerprint)))
                    throw new ReconcileStateException();

                if (!session.AwaitedFillQuantities.TryGetValue(order.Id, out var awaitedQuantity))
                    continue;

                // FilledVolume is divided by 100 to get quantity; for example, deals of 150 and
                // 250 give 4.0.
                var unappliedQuantity = unappliedDeals.Values
                    .Where(deal => deal.OrderId == brokerOrderId)
                    .Sum(deal => deal.FilledVolume / 100m);
                // For example, filled 1.0 plus unapplied 4.0 covers an awaited 5.0, but an awaited
                // 6.0 throws.
                if (order.FilledQuantity + unappliedQuantity < awaitedQuantity)
                    throw new ReconcileStateException();
            }
        }
    }

    /// <summary>
    /// Compares the broker's net quantity for the session's symbol with the quantity held by
    /// all sessions sharing the broker account and flags an unexplained difference once the
    /// grace period for resting fills has passed.
    /// </summary>
    private void ReconcileAccount(LiveSessionEntry session)
    {
        // Each guard here skips the pass rather than reporting, because the local or broker state
        // is not settled yet.
        if (IsBrokerSyncSuspended(session))
            return;
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey))
            return;
        if (!sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out var brokerState))
            return;

        var sessions = GetBrokerSessions(brokerState)
            .Where(candidate => candidate.BrokerSymbolId == session.BrokerSymbolId)
            .ToList();
        if (sessions.Count == 0)
            return;
        if (sessions.Any(candidate => candidate.Engine == null))
            return;
        if (!TryReadLastBrokerSnapshot(session, out var brokerQuantity, out var brokerSnapshotUtc))
            return;
        // If a session executed after the broker snapshot was taken, the snapshot is older than
        // local state and would show a false difference.
        if (sessions.Any(candidate => candidate.LastExecutionUtc > brokerSnapshotUtc))
            return;
        if (sessions.Any(candidate => !candidate.AwaitedFillQuantities.IsEmpty))
            return;
        // Broker operations still in flight mean quantities are changing.
        if (Volatile.Read(ref brokerState.pendingCount) > 0)
            return;

        // Only acquired gates are recorded so the finally block releases exactly those; a busy
        // gate abandons the pass instead of blocking.
        var acquiredGates = new List<object>(sessions.Count);
        decimal allocatedQuantity;
        try
        {
            foreach (var candidate in sessions)
            {
                if (!Monitor.TryEnter(candidate.BrokerSyncGate))
                    return;
                acquiredGates.Add(candidate.BrokerSyncGate);
            }

            // The sum is taken while every gate is held, so no session's quantity changes partway
            // through.
            allocatedQuantity = sessions.Sum(candidate => candidate.NetPositionQuantity);
        }
        finally
        {
            foreach (var gate in acquiredGates)
                Monitor.Exit(gate);
        }

        // Sessions on the same account and symbol under a different broker key hold part of the
        // broker quantity but are outside this allocation.
        var siblingSessions = GetAllSessions()
            .Where(other => other.BrokerSymbolId == session.BrokerSymbolId
                && other.AccountId == session.AccountId
                && other.SharedBrokerKey != session.SharedBrokerKey)
            .ToList();
        var detachedSessions = GetDetachedSessions(brokerState, session.BrokerSymbolId).ToList();
        var otherQuantity = siblingSessions.Sum(other => other.NetPositionQuantity)
            + detachedSessions.Sum(detached => detached.NetPositionQuantity)
            + GetUnassignedQuantity(brokerState, session.BrokerSymbolId);
        // For example, broker 3, allocated 2 and other 0.5 leave a residual of 0.5.
        var residual = brokerQuantity - (allocatedQuantity + otherQuantity);

        if (IsSameQuantity(residual, decimal.Zero))
        {
            brokerState.RestingFillAwaitedSinceUtcBySymbol.TryRemove(session.BrokerSymbolId, out _);
            return;
        }

        // A residual that FindMatchingSession ties to a session may be a resting fill not yet
        // reflected. The first sighting stores a timestamp, and reporting waits until
        // FeedWatchdogInterval has passed since then.
        if (FindMatchingSession(sessions.Concat(detachedSessions).Concat(siblingSessions).Distinct(), residual) != null)
        {
            var awaitedSince = brokerState.RestingFillAwaitedSinceUtcBySymbol.GetOrAdd(session.BrokerSymbolId, DateTime.UtcNow);
            if (DateTime.UtcNow - awaitedSince < FeedWatchdogInterval)
                return;
        }

        // Clearing the timestamp before reporting means a difference that persists starts a fresh
        // grace period on the next pass.
        brokerState.RestingFillAwaitedSinceUtcBySymbol.TryRemove(session.BrokerSymbolId, out _);
        var message = $"{Localization.Messages.UnexplainedQuantityPrefix()}{session.BrokerSymbolId}"
            + $"{Localization.Messages.UnexplainedQuantityBroker()}{FormatQuantity(brokerQuantity)}"
            + $"{Localization.Messages.UnexplainedQuantityAllocated()}{FormatQuantity(allocatedQuantity)}"
            + $"{Localization.Messages.UnexplainedQuantityOther()}{FormatQuantity(otherQuantity)}"
            + $"{Localization.Messages.UnexplainedQuantitySession()}{DescribeSession(session)}"
            + $"{Localization.Messages.UnexplainedQuantitySuffix()}";
        foreach (var candidate in sessions)
            ApplyBrokerSyncStatus(candidate, message, true, true);
    }

    /// <summary>
    /// Returns false when there is no engine, when the gate is not taken within engineLockTimeout,
    /// or when synchronizing throws one of the listed exceptions. Other exceptions propagate after
    /// the gate is released.
    /// </summary>
    private bool TrySyncBrokerPosition(
        LiveSessionEntry session,
        decimal brokerQuantity,
        decimal brokerAveragePrice,
        DateTime brokerTimeUtc,
        string reason)
    {
        var engine = session.Engine;
        if (engine == null)
            return false;
        if (!Monitor.TryEnter(session.EngineGate, engineLockTimeout))
        {
            Logger.LogWarning(Localization.Messages.BrokerSyncGateTimeout(), session.Id, reason);
            return false;
        }

        bool synchronized;
        try
        {
            synchronized = engine.Orders.SynchronizeBrokerPosition(
                GetEngineSymbol(session), brokerQuantity, brokerAveragePrice, brokerTimeUtc);
        }
        catch (Exception ex) when (ex is InvalidDataException
            or InvalidOperationException
            or ArgumentException
            or OverflowException
            or NotSupportedException)
        {
            Logger.LogWarning(ex, Localization.Messages.BrokerSyncFailed(), session.Id, reason);
            return false;
        }
        finally
        {
            Monitor.Exit(session.EngineGate);
        }

        // The position is published after the gate is released, and only when the engine reports
        // that it synchronized.
        if (synchronized)
            PublishPositionState(session, null);
        return synchronized;
    }
}
