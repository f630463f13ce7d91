/*
 * Handles broker order errors and execution events for live trading sessions, records live-input
 * faults, and reprices open positions. An order error carrying the Interactive Brokers error code
 * marks broker sync as failed and refreshes coordination and allocation data. Any error that
 * IsRecoverableError accepts is then logged and reported, and state-affecting ones also request a
 * reconcile. Live-input faults are written under BrokerSyncLifecycleLock and then start a sync
 * dispatch task, or flag the running one, under DispatchLock. An execution event completes a
 * pending order only when a single pending entry can be matched to it.
 */
using Microsoft.Extensions.Logging;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;
using WELVORO.Engine;
using WELVORO.Execution;
using WELVORO.InteractiveBrokers;
using Backtesting;
using System.Runtime.CompilerServices;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    private void HandleOrderError(
        LiveSessionEntry binding,
        ProtoOAOrderErrorEvent protoEvent)
    {
        // A session that is being cancelled ignores further order errors.
        if (binding.Cts.IsCancellationRequested)
        {
            return;
        }

        if (string.Equals(protoEvent.ErrorCode, IbBrokerClient.InteractiveBrokersOrderErrorCode, StringComparison.Ordinal))
        {
            // This return leaves the whole method, so an error for another position id is neither
            // recorded nor reported.
            if (protoEvent.HasPositionId && protoEvent.PositionId != binding.BrokerSymbolId)
            {
                return;
            }

            Interlocked.Increment(ref binding.RequestCount);
            binding.LastBrokerExecutionEventAtUtc = DateTime.UtcNow;
            binding.LastBrokerBackedAllocationRefreshAtUtc = null;

            // These fields share BrokerSyncLifecycleLock with the live-input fields set in
            // SetLiveInputStatus.
            lock (binding.BrokerSyncLifecycleLock)
            {
                binding.BrokerSyncStatus = "Error";
                binding.BrokerSyncDetails = "TWS rejected the order (see Live Status for the cited reason).";
            }

            InvalidateCoordinationSnapshot(binding);
            RefreshBrokerBackedAllocation(binding, 0, false);
        }

        // Errors with other codes reach this point as well; only the broker-sync bookkeeping above
        // is specific to the Interactive Brokers code.
        if (!IsRecoverableError(binding, protoEvent))
        {
            return;
        }

        if (IsStateAffectingError(protoEvent))
        {
            RequestReconcile(binding);
        }

        Logger.LogWarning(
            "Order error on live session {SessionId} (account {AccountId}): {OrderError}",
            binding.Id,
            binding.BrokerClient?.AccountId,
            DescribeForLog(protoEvent));
        ReportSessionError(binding, FormatOrderError(protoEvent.ErrorCode, protoEvent.Description));
    }

    private void SetLiveInputStatus(
        LiveSessionEntry session,
        string requestedStatus,
        string details,
        DateTime occurredAt)
    {
        // Any status other than Stale or Error, including null or blank, is stored as Degraded.
        string status;
        if (string.Equals(requestedStatus, "Stale", StringComparison.OrdinalIgnoreCase))
        {
            status = "Stale";
        }
        else if (string.Equals(requestedStatus, "Error", StringComparison.OrdinalIgnoreCase))
        {
            status = "Error";
        }
        else
        {
            status = "Degraded";
        }

        DateTime? lastBrokerEventAt = GetLastBrokerEventAtUtc(session);

        // Stale and Error are always stale. Degraded is stale unless a connected market-data
        // client exists and is a different object from the broker client. If both are the same
        // connection, the broker fault also stops market data.
        bool isStale;
        if (!string.Equals(status, "Degraded", StringComparison.Ordinal))
        {
            isStale = true;
        }
        else if (session.MarketDataClient != null && session.MarketDataClient.IsConnected)
        {
            isStale = ReferenceEquals(session.BrokerClient, session.MarketDataClient);
        }
        else
        {
            isStale = true;
        }

        string message = string.IsNullOrWhiteSpace(details)
            ? $"Live input problem reported for {session.Symbol}."
            : details.Trim();

        if (!isStale)
        {
            message += " Market data continues on a separate connection.";
        }
        else if (lastBrokerEventAt.HasValue)
        {
            message += $" Last broker event was received at {lastBrokerEventAt.Value:yyyy-MM-dd HH:mm:ss} UTC; live input is treated as stale.";
        }
        else
        {
            message += " No broker event has been received yet.";
        }

        Logger.LogWarning(
            "Live input {Status} on session {SessionId} ({Symbol}): {Details}",
            status,
            session.Id,
            session.Symbol,
            message);

        string storedDetails = BuildLiveInputDetails(session, status, isStale);
        lock (session.BrokerSyncLifecycleLock)
        {
            // Once a fault status is recorded, only a new Error can replace it. A later Stale or
            // Degraded report is dropped after it has been logged.
            if (IsFaultStatus(session.LiveInputStatus)
                && !string.Equals(status, "Error", StringComparison.Ordinal))
            {
                return;
            }

            session.LiveInputStatus = status;
            session.LiveInputDetails = storedDetails;
            // A time that is not UTC is converted, and an Unspecified kind is treated as local
            // time by ToUniversalTime.
            session.LiveInputFaultAtUtc = occurredAt.Kind == DateTimeKind.Utc ? occurredAt : occurredAt.ToUniversalTime();
            session.IsLiveInputStale = isStale;
            RecordLiveInputDetails(session, storedDetails);
            session.LiveInputBrokerErrorRevision = session.Cursor;
        }

        // The sync task is scheduled even when the locked update above returned early, because
        // that return only leaves the lock block.
        ScheduleSyncTask(session);
    }

    private void ScheduleSyncTask(LiveSessionEntry session)
    {
        var state = new SessionDispatchState();
        state.Owner = this;
        state.Session = session;
        bool start = false;

        // If a dispatch is already live, this only sets IsRecovering instead of starting a second
        // task. Task.Run is called after the lock is released.
        lock (state.Session.DispatchLock)
        {
            if (state.Session.IsLive)
            {
                state.Session.IsRecovering = true;
            }
            else
            {
                state.Session.IsLive = true;
                start = true;
            }
        }

        if (start)
        {
            Task.Run(state.RunAsync);
        }
    }

    /// <summary>
    /// Returns false in only two cases. The first is a state-affecting error under strict ownership
    /// whose description yields no position id. The second is a parsed id that matches no known
    /// position, broker-mapped order, tracked order or pending order. An error with no parseable id
    /// and no strict ownership counts as recoverable.
    /// </summary>
    private bool IsRecoverableError(LiveSessionEntry session, ProtoOAOrderErrorEvent protoEvent)
    {
        var lookup = new PositionLookup();

        if (IsStateAffectingError(protoEvent)
            && RequiresStrictOwnership(GetOwnershipScope(session))
            && !TryParsePositionId(protoEvent.Description, out _))
        {
            return false;
        }

        if (!TryParsePositionId(protoEvent.Description, out lookup.PositionId))
        {
            return true;
        }

        if (session.PositionsById.ContainsKey(lookup.PositionId))
        {
            return true;
        }

        if (session.BrokerPositionIdsByOrder.Values.Contains(lookup.PositionId))
        {
            return true;
        }

        if (session.TrackedOrders.Values.Any(lookup.MatchesTrackedOrder))
        {
            return true;
        }

        return session.PendingOrders.Values.Any(lookup.MatchesPendingOrder);
    }

    private void HandleExecutionEvent(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent)
    {
        var lookup = new ExecutionLookup();

        if (!IsPendingOrderEvent(executionEvent))
        {
            return;
        }

        lookup.PositionId = GetEventPositionId(executionEvent);
        if (!lookup.PositionId.HasValue)
        {
            return;
        }

        long? pendingKey = ResolvePendingOrderKey(session, executionEvent);
        // TryRemove decides the final winner: if the entry was already removed, nothing is
        // completed, so this path completes a pending order at most once.
        if (TryResolvePosition(session, lookup.PositionId.Value, pendingKey, out long resolvedKey, out PendingOrderEntry pending))
        {
            if (!session.PendingOrders.TryRemove(resolvedKey, out pending))
            {
                return;
            }

            CompletePendingOrder(session, pending, executionEvent);
            return;
        }

        int matchCount = session.PendingOrders.Values.Count(lookup.MatchesPendingOrder);
        // An execution that matches no pending order, or only one, is dropped without a report.
        // Only two or more matches are logged and reported as ambiguous.
        if (matchCount <= 1)
        {
            return;
        }

        string message = $"Broker position {lookup.PositionId.Value} matches {matchCount} pending orders; the execution cannot be assigned to a single order and needs review.";
        Logger.LogError(
            "{Message} Session {SessionId}, execution {Execution}",
            message,
            session.Id,
            DescribeExecutionEvent(executionEvent));
        ReportSessionError(session, message);
    }

    private static bool TryResolvePosition(
        LiveSessionEntry session,
        long brokerPositionId,
        long? pendingKey,
        out long resolvedKey,
        out PendingOrderEntry pending)
    {
        var filter = new PositionIdFilter();
        filter.PositionId = brokerPositionId;

        // The key resolved from the event is used first, and only if its pending entry has the
        // same broker position id.
        if (pendingKey.HasValue
            && session.PendingOrders.TryGetValue(pendingKey.Value, out pending)
            && pending.BrokerPositionId == filter.PositionId)
        {
            resolvedKey = pendingKey.Value;
            return true;
        }

        // Two results are enough to tell a unique match from an ambiguous one. For example, three
        // matching entries stop after the second and return false.
        var matches = session.PendingOrders.Where(filter.Matches).Take(2).ToList();
        if (matches.Count != 1)
        {
            pending = default;
            resolvedKey = 0L;
            return false;
        }

        resolvedKey = matches[0].Key;
        pending = matches[0].Value;
        return true;
    }

    private List<LivePositionDto> BuildLivePositions(
        LiveSessionEntry session,
        decimal bid,
        decimal ask,
        DateTime timestamp)
    {
        PositionDictionary<LivePositionDto> positions = GetPositionBook(session);
        if (positions.IsEmpty)
        {
            return new List<LivePositionDto>();
        }

        var updated = new List<LivePositionDto>();
        string symbol = GetSessionSymbol(session).ToString();
        bool useBrokerPnl = UsesBrokerReportedPnl(session);
        // Iterating over an array snapshot means the loop does not enumerate the position book
        // while other code changes it.
        KeyValuePair<long, LivePositionDto>[] entries = positions.ToArray();

        for (int i = 0; i < entries.Length; i++)
        {
            var (positionId, position) = entries[i];
            // Positions for other symbols are left out, because bid and ask belong to the session
            // symbol only.
            if (!string.Equals(position.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            decimal markPrice = SelectMarkPrice(position.Side, bid, ask);
            // A broker-reported unrealized PnL takes precedence, and the local computation is used
            // only when it yields null.
            decimal? unrealizedPnl = TryGetBrokerUnrealizedPnl(session, positionId, useBrokerPnl)
                ?? ComputeUnrealizedPnl(session, position.Side, position.EntryPrice, markPrice, position.QuantityLots);

            // Positions whose price and PnL have not changed are skipped, so the result holds only
            // changed positions, not the whole book.
            if (position.CurrentPrice == markPrice && position.UnrealizedPnl == unrealizedPnl)
            {
                continue;
            }

            LivePositionDto? copy = CopyPositionWithPrice(
                positions,
                positionId,
                position,
                markPrice,
                unrealizedPnl,
                timestamp,
                GetPositionOwnerLabel(session),
                GetPositionAccountId(session),
                GetPositionVenue(session));

            // A null copy is skipped, so the list can be shorter than the number of changed
            // positions.
            if (copy != null)
            {
                updated.Add(copy);
            }
        }

        return updated;
    }
}
