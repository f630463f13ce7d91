/*
 * Keeps the live sessions that share one broker connection in step with that broker's state.
 * SyncBrokerState invalidates the shared PositionKey, fails and drops its queued position
 * projections, then marks every session on that broker key as drifted through
 * ApplyBrokerSyncStatus, which also publishes, logs, reconciles and persists the session.
 * TryGetPendingReconcile lets callers reuse the last reconcile response only while the shared
 * state is seeded, idle and recent. EnsureBrokerStateTracked throws unless that state is ready for
 * mutations. Where both locks are taken, eventLock is acquired before stateLock.
 */
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void SyncBrokerState(PositionKey state, string reason)
    {
        bool usesEventDrivenOrderState = state.UsesEventDrivenOrderState;
        // Holding eventLock across both the state reset and the session updates makes them one
        // critical section with respect to other eventLock holders.
        lock (state.eventLock)
        {
            lock (state.stateLock)
            {
                if (usesEventDrivenOrderState)
                {
                    state.AuthorityInvalidated = true;
                }
                // The epoch rises on every call, in either mode, so anything holding the previous
                // epoch can tell its authority was revoked.
                state.AuthorityInvalidationEpoch++;
                ResetMutationAuthority(state);
                state.PositionStateSeeded = false;
                state.AccountPositionsBySymbol.Clear();
                foreach (PositionProjection projection in state.PositionProjections)
                {
                    // Completing both tasks with false releases anyone awaiting a projection;
                    // TrySetResult leaves already-completed tasks untouched.
                    projection.OwnerTurn.TrySetResult(false);
                    projection.Settled.TrySetResult(false);
                }
                state.PositionProjections.Clear();
                state.PositionProjectionInFlight = false;
                // The drain count is reset with a volatile write so the zero is published to other
                // threads.
                Volatile.Write(ref state.drainCount, 0);
                ResetProjectionDrain(state);
            }

            // Sessions are matched by reference. Outside event-driven mode the set is empty, so
            // every sharing session requests its own reconcile.
            HashSet<LiveSessionEntry> authoritativeSessions = usesEventDrivenOrderState
                ? GetAuthoritativeSessions(state).ToHashSet<LiveSessionEntry>(ReferenceEqualityComparer.Instance)
                : new HashSet<LiveSessionEntry>();
            foreach (LiveSessionEntry session in GetAllSessions().Where(
                         session => string.Equals(session.SharedBrokerKey, state.Key, StringComparison.Ordinal)))
            {
                // Authoritative sessions skip their own reconcile because, in event-driven mode,
                // the shared state is reconciled once after the locks are released.
                ApplyBrokerSyncStatus(
                    session,
                    reason + global::Localization.Messages.SharedAuthorityInvalidatedSuffix(),
                    true,
                    !authoritativeSessions.Contains(session));
            }
        }

        if (usesEventDrivenOrderState)
        {
            // Runs after both locks are released, with the same arguments ApplyBrokerSyncStatus
            // uses for a single session.
            RequestReconcile(state, 0, false);
        }
    }

    private void ApplyBrokerSyncStatus(
        LiveSessionEntry session,
        string reason,
        bool reportError = true,
        bool requestReconcile = true)
    {
        bool wasDrifted;
        bool unchanged;
        lock (session.brokerSyncLock)
        {
            wasDrifted = string.Equals(
                session.BrokerSyncStatus,
                global::Localization.Messages.BrokerSyncDriftStatus(),
                StringComparison.OrdinalIgnoreCase);
            string details = reason.Trim();
            string? previousDetails = wasDrifted
                ? GetCurrentDriftDetails(session)
                : session.BrokerSyncDetails;
            // Example: the session is drifted with details "X", LastBrokerError is "X" and LastId
            // equals Cursor. A call with reportError false clears that error and LastId.
            bool retractReportedError = !reportError
                && wasDrifted
                && !string.IsNullOrWhiteSpace(session.LastBrokerError)
                && !string.IsNullOrWhiteSpace(previousDetails)
                && session.LastId.HasValue
                && session.LastId.Value == session.Cursor
                && string.Equals(session.LastBrokerError, previousDetails, StringComparison.Ordinal);
            // A repeat call changes nothing visible only if the details match and, when reporting,
            // the same error is already recorded; such calls skip persistence.
            unchanged = wasDrifted
                && string.Equals(previousDetails, details, StringComparison.Ordinal)
                && !retractReportedError
                && (!reportError || string.Equals(session.LastBrokerError, details, StringComparison.Ordinal));

            session.BrokerSyncStatus = global::Localization.Messages.BrokerSyncDriftStatus();
            session.BrokerSyncDetails = details;
            session.BrokerSyncDriftReason = details;
            session.LastBrokerSyncAtUtc = DateTime.UtcNow;
            // Any explicit recovery epoch is discarded on every drift, so recovery must be granted
            // again afterwards.
            session.ExplicitAuthorityRecoveryEpoch = null;
            if (retractReportedError)
            {
                SetBrokerError(session, null);
                session.LastId = null;
            }
            else if (!unchanged && reportError)
            {
                SetBrokerError(session, details);
                // LastId records the cursor at which this error was reported; a later retraction
                // needs it to still match Cursor.
                session.LastId = session.Cursor;
            }
        }

        PublishSessionStatus(session);
        // The warning is logged only on the transition into drift, not on repeats.
        if (!wasDrifted)
        {
            Logger.LogWarning(global::Localization.Messages.BrokerSyncDriftWarning(), session.Id, reason);
        }
        // Remote sessions never request a local reconcile from here.
        if (!session.IsRemote && requestReconcile)
        {
            RequestReconcile(session, 0, false);
        }
        if (!unchanged)
        {
            PersistSessionState(session, CancellationToken.None);
        }
    }

    private static bool TryGetPendingReconcile(
        LiveSessionEntry session,
        PositionKey state,
        out ProtoOAReconcileRes? reconcile)
    {
        reconcile = null;
        lock (state.stateLock)
        {
            // The cached response is refused if seeding is incomplete, authority is invalidated,
            // any execution or projection is queued, or the last reconcile is older than
            // VirtualPositionGrace.
            if (state.LastReconcile is null
                || !state.LastReconcileAtUtc.HasValue
                || !state.OpenOrderStateSeeded
                || !state.PositionStateSeeded
                || state.AuthorityInvalidated
                || state.PendingOpenOrderExecutions.Count > 0
                || state.PendingPositionExecutions.Count > 0
                || state.PositionProjections.Count > 0
                || state.PositionProjectionInFlight
                || DateTime.UtcNow - state.LastReconcileAtUtc.Value > VirtualPositionGrace)
            {
                return false;
            }
            // A reconcile that started before this session's latest execution event may miss that
            // execution, so it counts as stale.
            if (session.LastBrokerExecutionEventAtUtc.HasValue
                && state.LastReconcileStartedAtUtc.HasValue
                && state.LastReconcileStartedAtUtc.Value < session.LastBrokerExecutionEventAtUtc.Value)
            {
                return false;
            }
            reconcile = state.LastReconcile;
            return true;
        }
    }

    private void EnsureBrokerStateTracked(LiveSessionEntry session)
    {
        if (!UsesSharedBrokerState(session))
        {
            return;
        }
        // A session that uses shared state must have a registered key; a missing or unknown key is
        // an error, not a no-op.
        if (string.IsNullOrWhiteSpace(session.SharedBrokerKey)
            || !sharedBrokerStates.TryGetValue(session.SharedBrokerKey, out PositionKey? state))
        {
            throw new InvalidOperationException(global::Localization.Messages.SharedBrokerStateMissing());
        }
        lock (state.stateLock)
        {
            // This check goes further than TryGetPendingReconcile: it also rejects a pending
            // allocation validation, a cancelled mutation authority and pending broker work, but
            // it imposes no age limit.
            if (!state.OpenOrderStateSeeded
                || !state.PositionStateSeeded
                || state.AuthorityInvalidated
                || state.LastReconcile is null
                || state.VirtualAllocationValidationPending
                || state.MutationAuthorityCts.IsCancellationRequested
                || state.PendingOpenOrderExecutions.Count > 0
                || state.PendingPositionExecutions.Count > 0
                || state.PositionProjections.Count > 0
                || state.PositionProjectionInFlight
                || HasPendingBrokerWork(state))
            {
                throw new InvalidOperationException(global::Localization.Messages.SharedBrokerStateNotReady());
            }
        }
    }
}
