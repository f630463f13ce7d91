/*
 * Keeps a per-instrument external position baseline: the part of the broker's net quantity that no
 * owned session accounts for. It also refreshes broker-backed session state once reconciliation
 * has settled. TryApplyExternalBaseline reuses a stored baseline, derives a new one, or recovers
 * one from the latest baseline audit event. New or changed values pass through
 * RecordBaselineChanges, which stores them and writes audit events that later recovery reads back.
 * RefreshPositionState takes the key lock and checks its preconditions. It then either clears the
 * projection state and publishes it after the lock is released, or bumps the mutation authority
 * epoch.
 */
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Returns true with a usable baseline, or false with zero when the owned net quantity is
        /// nonzero and disagrees with the broker.
        /// </summary>
        private bool TryApplyExternalBaseline(
            PositionKey key,
            IReadOnlyList<LiveSessionEntry> owned,
            long instrumentId,
            decimal brokerNetQty,
            decimal ownedNetQty,
            string details,
            out decimal baseline)
        {
            // Computed before taking the key lock.
            var noOwnedExposure = GetOwnedExposures(key, instrumentId, owned).Count == 0;
            lock (key.stateLock)
            {
                // A stored baseline is kept unless three things hold together: there is no owned
                // exposure, every order has zero leaves quantity, and owned plus baseline no
                // longer matches the broker.
                if (key.ExternalPositionBaselinesBySymbol.TryGetValue(instrumentId, out baseline)
                    && (!noOwnedExposure
                        || !owned.All(order => order.SignedLeaveQty == 0)
                        || QuantitiesMatch(ownedNetQty + baseline, brokerNetQty)))
                {
                    return true;
                }
            }

            // Holds for an empty owned list, because All returns true on an empty sequence. With
            // nothing owned, the whole broker quantity is external.
            if (noOwnedExposure && owned.All(order => order.SignedLeaveQty == 0))
            {
                baseline = brokerNetQty;
                RecordBaselineChanges(
                    key,
                    owned,
                    instrumentId,
                    baseline,
                    brokerNetQty,
                    ownedNetQty,
                    details + Localization.Messages.dOL());
                return true;
            }

            // Falls back to the newest audit event of the type RecordBaselineChanges writes. A
            // null quantity reads as zero, and decimal.MinValue marks that no such event exists.
            var recordedBaseline = owned
                .SelectMany(session => session.TradeAuditEvents)
                .Where(auditEvent => string.Equals(
                    auditEvent.EventType,
                    Localization.Messages.dOm(),
                    StringComparison.Ordinal))
                .OrderByDescending(auditEvent => auditEvent.OccurredAtUtc)
                .Select(auditEvent => auditEvent.Quantity.GetValueOrDefault())
                .FirstOrDefault(decimal.MinValue);
            if (recordedBaseline != decimal.MinValue)
            {
                // A baseline stored by another caller since the first check wins over the recorded
                // one.
                lock (key.stateLock)
                {
                    if (!key.ExternalPositionBaselinesBySymbol.TryGetValue(
                        instrumentId,
                        out baseline))
                    {
                        baseline = recordedBaseline;
                        key.ExternalPositionBaselinesBySymbol[instrumentId] = baseline;
                    }
                }

                return true;
            }

            // Example: owned 3 and broker 5 refuses a baseline.
            if (ownedNetQty != 0m && !QuantitiesMatch(ownedNetQty, brokerNetQty))
            {
                baseline = default;
                return false;
            }

            // Example: owned 0 and broker 5 gives 5, while owned 4 and broker 4 gives 0.
            baseline = brokerNetQty - ownedNetQty;
            RecordBaselineChanges(
                key,
                owned,
                instrumentId,
                baseline,
                brokerNetQty,
                ownedNetQty,
                details);
            return true;
        }

        /// <summary>
        /// Stores the baseline every time, but writes audit events only when it is new or differs
        /// from the prior value under QuantitiesMatch.
        /// </summary>
        private void RecordBaselineChanges(
            PositionKey key,
            IReadOnlyList<LiveSessionEntry> owned,
            long instrumentId,
            decimal baseline,
            decimal brokerNetQty,
            decimal ownedNetQty,
            string details)
        {
            bool changed;
            lock (key.stateLock)
            {
                changed = !key.ExternalPositionBaselinesBySymbol.TryGetValue(
                        instrumentId,
                        out var priorQty)
                    || !QuantitiesMatch(priorQty, baseline);
                key.ExternalPositionBaselinesBySymbol[instrumentId] = baseline;
            }

            if (!changed)
            {
                return;
            }

            // One timestamp and one payload are shared by every session's event, so a single
            // change is recorded as one instant.
            var recordedAtUtc = DateTime.UtcNow;
            var payload = SerializeAuditMetadata(
                new Dictionary<string, object>
                {
                    [Localization.Messages.Iq()] = details,
                    [Localization.Messages.dOl()] = brokerNetQty,
                    [Localization.Messages.dOM()] = ownedNetQty
                });
            foreach (var item in owned)
            {
                // Sessions without a strategy run id get no audit event.
                if (string.IsNullOrWhiteSpace(item.StrategyRunId))
                {
                    continue;
                }

                RecordExecutionAuditEvent(
                    item,
                    item.StrategyRunId,
                    item.Id,
                    item.PortfolioId,
                    Localization.Messages.dOm(),
                    recordedAtUtc,
                    item.Symbol.ToString(),
                    baseline > 0m
                        ? Localization.Messages.kd()
                        : baseline < 0m
                            ? Localization.Messages.kE()
                            : Localization.Messages.bhh(),
                    0L,
                    null,
                    null,
                    null,
                    null,
                    Localization.Messages.dON(),
                    baseline,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    GetBrokerOrderId(item),
                    null,
                    payload,
                    null);
            }
        }

        /// <summary>
        /// True only when the given recovery is still the key's active explicit recovery. The key
        /// must also still be invalidated at the expected invalidation epoch, and the last
        /// reconcile must have started no earlier than the recovery.
        /// </summary>
        private static bool IsAuthorityRecoveryStale(
            PositionKey key,
            AuthorityRecoveryState? expectedAuthorityRecovery)
        {
            if (expectedAuthorityRecovery is not { } recovery)
            {
                return false;
            }

            return key.ActiveExplicitAuthorityRecovery == expectedAuthorityRecovery
                && key.AuthorityInvalidated
                && key.AuthorityInvalidationEpoch
                    == recovery.ExpectedAuthorityInvalidationEpoch
                && key.LastReconcileStartedAtUtc is { } startedAt
                && startedAt >= recovery.StartedAtUtc;
        }

        /// <summary>
        /// Returns false, changing nothing, unless all of these hold: the key is seeded and
        /// reconciled, nothing is pending or in flight, the epoch and session list are unchanged,
        /// and any projections belong to a current recovery.
        /// </summary>
        private bool RefreshPositionState(
            PositionKey key,
            long expectedAuthorityEpoch,
            AuthorityRecoveryState? expectedAuthorityRecovery,
            IReadOnlyList<string> expectedSessionIds,
            IReadOnlyList<LiveSessionEntry> owned)
        {
            var publishProjection = false;
            object projectionSync = key.stateLock;
            bool lockTaken = false;
            try
            {
                // Monitor.Enter with lockTaken ensures the finally block releases the lock only if
                // it was actually acquired.
                Monitor.Enter(projectionSync, ref lockTaken);
                var recoveryCurrent = IsAuthorityRecoveryStale(key, expectedAuthorityRecovery);
                // Projections count as confirmed only if there is at least one, none is in flight,
                // and every one belongs to the expected recovery.
                var projectionsConfirmed = recoveryCurrent
                    && key.PositionProjections.Count > 0
                    && !key.PositionProjectionInFlight
                    && key.PositionProjections.All(
                        projection => projection.AuthorityRecovery == expectedAuthorityRecovery);

                if ((key.AuthorityInvalidated && !recoveryCurrent)
                    || !key.OpenOrderStateSeeded
                    || !key.PositionStateSeeded
                    || key.LastReconcile is null
                    || key.PendingOpenOrderExecutions.Count > 0
                    || key.PendingPositionExecutions.Count > 0
                    || key.PositionProjectionInFlight
                    || (key.PositionProjections.Count > 0 && !projectionsConfirmed)
                    || key.MutationAuthorityEpoch != expectedAuthorityEpoch)
                {
                    return false;
                }

                var sessionIds = GetPositionSessions(key)
                    .Select(session => session.Id)
                    .ToArray();
                // The comparison is ordinal and order-sensitive, so a reordered session list also
                // aborts.
                if (!expectedSessionIds.SequenceEqual(sessionIds, StringComparer.Ordinal))
                {
                    return false;
                }

                // Without projections, each owned session's sync status is updated directly. The
                // key lock is held while each session lock is taken and while state is persisted.
                if (key.PositionProjections.Count == 0)
                {
                    foreach (var item in owned)
                    {
                        var allocation = item.BrokerBackedVirtualAllocation.Value;
                        lock (item.stateLock)
                        {
                            item.BrokerSyncStatus = Localization.Messages.BdX();
                            // Details include the signed lots and entry price only when the
                            // allocation is nonzero.
                            item.BrokerSyncDetails = allocation.SignedQuantityLots != 0m
                                ? Localization.Messages.dOS()
                                    + FormatQuantity(allocation.SignedQuantityLots)
                                    + Localization.Messages.dLX()
                                    + allocation.EntryPrice.ToString(Localization.Messages.dOj())
                                    + Localization.Messages.Bc()
                                : Localization.Messages.dOs();
                            item.LastBrokerSyncAtUtc = DateTime.UtcNow;
                            item.ExplicitAuthorityRecoveryEpoch = null;
                        }

                        PersistSessionState(item);
                    }
                }

                if (recoveryCurrent)
                {
                    key.AuthorityInvalidated = false;
                }

                // Reaching this branch with projections implies they were confirmed, which in turn
                // requires a current recovery.
                if (key.PositionProjections.Count > 0)
                {
                    ResetProjectionState(key);
                    SignalPositionStateChanged(key);
                    publishProjection = true;
                }
                else
                {
                    // Incrementing the epoch makes any caller still holding the old expected epoch
                    // fail the check above.
                    key.MutationAuthorityEpoch++;
                    // A cancelled token source is replaced so later mutations start with a live
                    // token.
                    if (key.MutationAuthorityCts.IsCancellationRequested)
                    {
                        key.MutationAuthorityCts = new CancellationTokenSource();
                    }

                    key.VirtualAllocationValidationPending = false;
                    SignalPositionStateChanged(key);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(projectionSync);
                }
            }

            // Publishing happens after the lock is released, so TryPublishNow runs without the key
            // lock held.
            if (publishProjection)
            {
                TryPublishNow(key);
            }

            return true;
        }
    }
}
