/*
 * Publishes feed health for local sessions, vets notification action requests and derives
 * protection prices for the live trading service. A polling step sends a feed-health message for
 * each eligible session and records the state it sent, which later stops a failed state from
 * repeating. Action requests pass a fixed chain of checks: session lookup, account key, instance
 * key, session status, then the session's offered buttons. Helpers turn action parameters into
 * stop-loss or take-profit prices and readable change text. Strategy-key lookups in the trade
 * audit store link a session to other runs of the same strategy, and storage errors become an
 * empty or false result.
 */
using System.Globalization;
using WELVORO.Api.Models;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Events;
using WELVORO.Core.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : AccountFigures.IAccountFiguresTargetSource, IDisposable,
    WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// One loop iteration: publish feed health for every local session that is
    /// still running or stopping. A faulted or failed session is published
    /// until its last published state is already the failed state.
    /// </summary>
    private void PublishFeedHealth()
    {
        // Returns without work after disposal or while no WebSocket handler is set, so calls made
        // at those times do nothing.
        if (isDisposed || WebSocketHandler is null) return;
        // Non-blocking overlap guard: a (pathological) slow iteration must
        // never let publishers stack up behind the monitor.
        if (Interlocked.Exchange(ref pollTick, 1) != 0) return;

        // The finally block clears pollTick even if the pass throws; without it the guard would
        // stay set and every later call would return at once.
        try
        {
            // One timestamp is taken for the whole pass, so every session's snapshot is measured
            // against the same instant.
            var now = DateTime.UtcNow;
            foreach (var session in sessions.Values)
            {
                // Sessions flagged remote are skipped here.
                if (session.IsRemote) continue;
                bool skip;
                if (session.MarketDataFault is not null || session.Status == LiveSessionStatus.Failed)
                {
                    // A faulted or failed session is published on every pass until the recorded
                    // state is exactly "failed" (ordinal, case-sensitive); once it is, the session
                    // goes quiet.
                    skip = string.Equals(session.LastPublishedFeedHealthState, "failed", StringComparison.Ordinal);
                }
                else
                {
                    var status = session.Status;
                    // A healthy session is skipped once its cancellation has been requested, even
                    // if its status still reads Running, and in any status other than Running or
                    // Stopping.
                    skip = session.Cts.IsCancellationRequested
                        || status is not (LiveSessionStatus.Running or LiveSessionStatus.Stopping);
                }
                if (skip) continue;

                // The per-session try logs one session's failing snapshot at debug level without
                // stopping the other sessions in this pass.
                try
                {
                    var ws = ComputeFeedHealthWsMessage(session, now);
                    // The state is recorded before the broadcast, so the failed-state check on the
                    // next pass already sees it.
                    session.LastPublishedFeedHealthState = ws.State;
                    WebSocketHandler.BroadcastLiveFeedHealthAsync(ws);
                }
                catch (Exception ex)
                {
                    Logger.LogDebug(ex, "Feed health snapshot evaluation failed for session {Id}", session.Id);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref pollTick, 0);
        }
    }

    /// <summary>
    /// Matches fifteen localized action ids, ignoring case. actionId must be non-null because
    /// Equals is called on it. Unlike the button check in TryResolveActionSession, this check does
    /// not depend on any session.
    /// </summary>
    internal static bool IsKnownAction(string actionId)
        => actionId.Equals(Localization.Messages.ActionId01(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.RemoveStopLossActionId(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId02(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId03(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId04(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId05(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId06(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId07(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId08(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId09(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.RemoveTakeProfitActionId(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId10(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId11(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId12(), StringComparison.OrdinalIgnoreCase)
           || actionId.Equals(Localization.Messages.ActionId13(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the session, the trimmed action id and an error text for a
    /// notification action request. The target account and instance, when
    /// given, must match the session, the session must accept actions, and
    /// the action must be one of the session's offered buttons.
    /// </summary>
    private bool TryResolveActionSession(
        NotificationActionExecutionRequest request,
        out LiveSessionEntry? session,
        out string actionId,
        out string error)
    {
        // Both ids are trimmed and null becomes empty, so a whitespace-only id fails the required
        // check below.
        var sessionId = request.TargetSessionId?.Trim() ?? string.Empty;
        actionId = request.ActionId?.Trim() ?? string.Empty;
        session = null;
        if (sessionId.Length == 0 || actionId.Length == 0)
        {
            error = Localization.Messages.ActionTargetRequired();
            return false;
        }

        if (!TryGetSession(sessionId, out session))
        {
            error = Localization.Messages.UnknownSessionPrefix() + sessionId + Localization.Messages.UnknownSessionSuffix();
            return false;
        }

        // From here on, error texts use the entry's own Id rather than the requested text. The out
        // session stays set even when a later check returns false, so callers must go by the
        // return value.
        sessionId = session.Id;
        var accountKey = request.TargetAccountKey;
        // A null account key skips this check; any other value, including an empty string, must
        // equal the session's account key ignoring case.
        if (accountKey != null
            && !string.Equals(GetAccountKey(session), accountKey, StringComparison.OrdinalIgnoreCase))
        {
            error = Localization.Messages.ActionAccountMismatch();
            return false;
        }

        // A null or whitespace instance key skips this check; otherwise its trimmed form must
        // match exactly, with case, unlike the account key.
        if (!string.IsNullOrWhiteSpace(request.TargetInstanceKey)
            && !string.Equals(session.Request.InstanceKey, request.TargetInstanceKey.Trim(), StringComparison.Ordinal))
        {
            error = Localization.Messages.SessionLabelPrefix() + sessionId + Localization.Messages.InstanceMismatchSuffix();
            return false;
        }

        if (!AcceptsActions(session))
        {
            error = $"{Localization.Messages.SessionLabelPrefix()}{sessionId}{Localization.Messages.StatusInfix()}{session.Status}{Localization.Messages.NotActionableSuffix()}";
            return false;
        }

        // The out parameter is copied to a local because C# does not allow an out parameter to be
        // captured inside a lambda.
        var requestedActionId = actionId;
        // The action must be one of the buttons the session offers at this moment, compared
        // ignoring case. A known action id that the session does not offer now is refused.
        if (!BuildActionButtons(session).Any(button =>
                string.Equals(button.ActionId, requestedActionId, StringComparison.OrdinalIgnoreCase)))
        {
            error = $"{Localization.Messages.ActionLabelPrefix()}{actionId}{Localization.Messages.ActionSessionInfix()}{sessionId}{Localization.Messages.ActionNotOfferedSuffix()}";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// The single live session that runs the same strategy as the stored
    /// session; false when the strategy is unknown or not exactly one live
    /// session matches.
    /// </summary>
    private bool TryFindUniqueStrategySession(string sessionId, out LiveSessionEntry? session)
    {
        session = null;
        string? strategyKey;
        try
        {
            // Only SQLite, invalid-operation and IO failures are logged and turned into false; any
            // other exception propagates to the caller.
            strategyKey = TradeAuditStore.FindStrategyKeyForSession(sessionId);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
                                      or InvalidOperationException or IOException)
        {
            Logger.LogWarning(ex, Localization.Messages.StrategyKeyLookupFailed(), sessionId);
            return false;
        }

        if (string.IsNullOrWhiteSpace(strategyKey))
        {
            return false;
        }

        // Take(2) stops scanning as soon as a second match appears, which is enough to tell unique
        // from ambiguous; zero or two matches both return false. Keys compare ordinally, so keys
        // that differ only in case count as different strategies.
        var matches = sessions.Values
            .Where(candidate => string.Equals(candidate.StrategyKey, strategyKey, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length != 1)
        {
            return false;
        }

        session = matches[0];
        return true;
    }

    /// <summary>
    /// The earlier retained sessions of the same strategy (excluding the
    /// session itself), for cross-run comparison. Empty when the session is
    /// unknown or has no strategy key.
    /// </summary>
    public IReadOnlyList<string> GetEarlierSessionIds(string sessionId)
    {
        // Unknown sessions and sessions with a blank strategy key get an empty list without
        // touching the store.
        if (!sessions.TryGetValue(sessionId, out var live)
            || string.IsNullOrWhiteSpace(live.StrategyKey))
            return Array.Empty<string>();
        // Memoized per (session, strategyKey): consumers poll this query
        // repeatedly for one immutable run.
        if (accountLabels.TryGetValue(sessionId, out var memo)
            && string.Equals(memo.Item1, live.StrategyKey, StringComparison.Ordinal))
            return memo.Item2;
        try
        {
            // At most 200 ids are requested, and the current session id is passed so the store can
            // leave it out. The memo stores the strategy key alongside the ids, so a changed key
            // makes the check above miss and triggers a fresh query.
            var ids = TradeAuditStore.GetSessionIdsForStrategyKey(live.StrategyKey, sessionId, limit: 200);
            accountLabels[sessionId] = (live.StrategyKey, ids);
            return ids;
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
                                      or InvalidOperationException or IOException)
        {
            // Failures are not memoized, so the next call queries the store again.
            Logger.LogDebug(ex, "Earlier-sessions query failed for {SessionId}", sessionId);
            return Array.Empty<string>();
        }
    }

    private static string DescribeProtectionChange(string kind, PositionProtectionChangedEvent change)
    {
        // The kind is trimmed and lower-cased, then compared with == (ordinal) to the localized
        // removal ids, so those ids match only in their lowercase form.
        var normalized = kind.Trim().ToLowerInvariant();
        if (normalized == Localization.Messages.RemoveStopLossActionId())
        {
            return Localization.Messages.StopLossRemovedText();
        }
        if (normalized == Localization.Messages.RemoveTakeProfitActionId())
        {
            return Localization.Messages.TakeProfitRemovedText();
        }
        // Removal kinds are checked first. After that, a stop loss is described before a take
        // profit, so a change carrying both reports only the stop loss. Invariant culture keeps
        // the decimal point fixed; for example, 1.2345 prints as 1.2345 in any locale.
        if (change.StopLoss.HasValue)
        {
            return Localization.Messages.StopLossSetPrefix()
                + change.StopLoss.Value.ToString(CultureInfo.InvariantCulture)
                + Localization.Messages.SentenceEnd();
        }
        if (change.TakeProfit.HasValue)
        {
            return Localization.Messages.TakeProfitSetPrefix()
                + change.TakeProfit.Value.ToString(CultureInfo.InvariantCulture)
                + Localization.Messages.SentenceEnd();
        }

        // Reached when the kind is not a removal and the event carries neither price.
        return Localization.Messages.ProtectionUpdatedText();
    }

    /// <summary>
    /// The stop-loss price for a protection action: the caller's explicit
    /// price when given, otherwise the reference price moved against the
    /// position by the requested distance (60 by default).
    /// </summary>
    private static bool TryComputeStopLevel(
        IReadOnlyDictionary<string, object> parameters,
        decimal referencePrice,
        bool isBuy,
        bool requireExplicitPrice,
        out decimal stopLoss,
        out string? error)
    {
        // An explicit price under the generic price key or the stop-loss key takes precedence. A
        // non-positive explicit price is rejected rather than falling back to the distance rule.
        if (TryGetDecimalParameter(
                parameters,
                out stopLoss,
                new[] { Localization.Messages.PriceParameterKey(), Localization.Messages.StopLossPriceParameterKey() }))
        {
            if (stopLoss > 0m)
            {
                error = null;
                return true;
            }

            error = Localization.Messages.StopLossPriceNotPositive();
            return false;
        }

        // When the caller demands an explicit price, a missing one is an error and no distance
        // fallback is tried.
        if (requireExplicitPrice)
        {
            stopLoss = default;
            error = Localization.Messages.StopLossPriceRequired();
            return false;
        }

        var distance = ResolveProtectionDistance(parameters, 60m);
        // Buy stops sit below the reference and sell stops above it. With reference 2000 and
        // distance 60, a buy gives 1940 and a sell gives 2060. A buy at reference 50 would give
        // -10 and fail the check below, leaving that value in stopLoss.
        stopLoss = isBuy ? referencePrice - distance : referencePrice + distance;
        if (stopLoss <= 0m)
        {
            error = Localization.Messages.StopLossDistanceNotPositive();
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// The take-profit price for a protection action: the caller's explicit
    /// price when given, otherwise the reference price moved with the
    /// position by the requested distance (60 by default).
    /// </summary>
    private static bool TryComputeTargetLevel(
        IReadOnlyDictionary<string, object> parameters,
        decimal referencePrice,
        bool isBuy,
        bool requireExplicitPrice,
        out decimal takeProfit,
        out string? error)
    {
        // Same precedence as the stop-loss lookup, with the take-profit key as the alternative
        // name.
        if (TryGetDecimalParameter(
                parameters,
                out takeProfit,
                new[] { Localization.Messages.PriceParameterKey(), Localization.Messages.TakeProfitPriceParameterKey() }))
        {
            if (takeProfit > 0m)
            {
                error = null;
                return true;
            }

            error = Localization.Messages.TakeProfitPriceNotPositive();
            return false;
        }

        if (requireExplicitPrice)
        {
            takeProfit = default;
            error = Localization.Messages.TakeProfitPriceRequired();
            return false;
        }

        var distance = ResolveProtectionDistance(parameters, 60m);
        // Targets move with the position. Reference 2000 and distance 60 give 2060 for a buy and
        // 1940 for a sell. A sell at reference 50 would give -10 and be rejected.
        takeProfit = isBuy ? referencePrice + distance : referencePrice - distance;
        if (takeProfit <= 0m)
        {
            error = Localization.Messages.TakeProfitDistanceNotPositive();
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// A rejection for an action that needs something open when the session
    /// holds nothing to act on; null when the action may proceed.
    /// </summary>
    private static LiveSessionActionResponse? BuildFlattenResponse(
        LiveSessionEntry session,
        string kind)
    {
        var positions = session.Engine.Positions;
        // Outside hedging mode, the action is rejected when the engine position for the engine
        // symbol is flat and no live position carries the request symbol (compared ignoring case).
        if (GetAccountingMode(session) != PositionAccountingMode.Hedging
            && positions.GetPosition(GetEngineSymbol(session)).IsFlat
            && !session.LivePositions.Values.Any(position =>
                string.Equals(position.Symbol, session.Request.Symbol, StringComparison.OrdinalIgnoreCase)))
        {
            return Rejected(session, kind);
        }
        if (!positions.GetHedgePositions(GetEngineSymbol(session)).Any(hedge => !hedge.IsFlat))
        {
            return Rejected(session, kind);
        }
        return null;

        // A rejection carries only the session id, the action id and Accepted set to false; every
        // other response field keeps its default.
        LiveSessionActionResponse Rejected(LiveSessionEntry session, string actionId)
        {
            return new LiveSessionActionResponse
            {
                SessionId = session.Id,
                ActionId = actionId,
                Accepted = false,
            };
        }
    }
}
