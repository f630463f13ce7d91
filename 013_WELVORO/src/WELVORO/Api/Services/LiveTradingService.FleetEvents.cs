/*
 * Helpers for fleet-wide features. They assign each working broker order to one session, write
 * fleet audit events, pick the symbol for a manual override, throttle background fleet risk
 * checks, build the risk-limit status rows, clear per-key cached state and check that a reported
 * position can be matched to a target session. They share the service's concurrent maps and the
 * `lastFleetSequence` tick stamp, which only `TriggerLimitRefresh` reads and swaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WELVORO.Api.Models;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService
    : AccountFigures.IAccountFiguresTargetSource, IDisposable,
      Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Returns one owning session per broker order id, where a lower rank wins. Rank is 0 for
    /// orders whose Source equals `Localization.Messages.DIV()` and 1 otherwise, and adds 2 for an
    /// inactive session when `penalizeInactive` is set. For example, order 42 seen as rank 1 in
    /// active session A and rank 0+2 in inactive session B stays with A.
    /// </summary>
    private List<(long, LiveSessionEntry)> MapOrdersToSessions(
        IReadOnlyList<LiveSessionEntry> sessions, bool penalizeInactive)
    {
        var owners = new Dictionary<long, (LiveSessionEntry Session, int Rank)>();
        foreach (var session in sessions)
        {
            foreach (var order in GetSessionOrders(session))
            {
                // Orders with no broker id, or an id of zero or less, cannot be matched at the
                // broker and are skipped.
                if (order.BrokerOrderId is not long brokerOrderId || brokerOrderId <= 0)
                    continue;
                if (!IsWorkingOrder(order))
                    continue;

                var rank = string.Equals(order.Source, Localization.Messages.DIV(), StringComparison.Ordinal) ? 0 : 1;
                if (penalizeInactive && IsSessionInactive(session))
                    rank += 2;

                // Using `>=` means that on a tied rank the session met first keeps the order.
                if (owners.TryGetValue(brokerOrderId, out var existing) && rank >= existing.Rank)
                    continue;

                owners[brokerOrderId] = (session, rank);
            }
        }

        return owners.Select(pair => (pair.Key, pair.Value.Session)).ToList();
    }

    /// <summary>
    /// Ensures a fleet audit run exists for the account and logs the event to it, returning the new
    /// event id. Any exception is logged and turns into a null id, so audit failures do not break
    /// the calling flow.
    /// </summary>
    private string RecordFleetEvent(
        string accountKey,
        IReadOnlyList<LiveSessionEntry> sessions,
        string eventType,
        IReadOnlyDictionary<string, object> metadata,
        string error)
    {
        string eventId;
        try
        {
            LiveAccountKey.TryParse(accountKey, out _, out var mode, out var accountId);
            // The account id and extra value come from the first session that yields a key.
            // Without one, the numeric part of the parsed key is used, or 0 if it is not a number.
            var account = sessions
                .Select(BuildAccountKey)
                .FirstOrDefault(candidate => candidate.HasValue);

            var runId = TradeAuditStore.EnsureFleetAuditRun(
                accountKey,
                !string.Equals(mode, Localization.Messages.dd(), StringComparison.Ordinal),
                account.HasValue
                    ? account.Value.Item5
                    : long.TryParse(accountId, out var parsedAccountId) ? parsedAccountId : 0L,
                account.HasValue ? account.Value.Item6 : null);

            eventId = TradeAuditStore.LogFleetEvent(
                runId,
                Localization.Messages.aHI() + accountKey,
                eventType,
                DateTime.UtcNow,
                Localization.Messages.pk(),
                metadata,
                null,
                null,
                null,
                error);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, Localization.Messages.dVU(), eventType, accountKey);
            eventId = null;
        }

        return eventId;
    }

    /// <summary>
    /// Symbol priority is the targeted order, then the targeted position, then the session's own
    /// request symbol. A match with a blank symbol falls through to the next source.
    /// </summary>
    private string ResolveOverrideSymbol(LiveSessionEntry session, LiveManualOverrideRequest request)
    {
        if (request.TargetOrderId is long orderId)
        {
            var order = GetSortedOrders(session).FirstOrDefault(o => o.OrderId == orderId);
            if (order != null && !string.IsNullOrWhiteSpace(order.Symbol))
                return order.Symbol;
        }

        if (request.TargetPositionId is long positionId)
        {
            var position = GetSortedPositions(session).FirstOrDefault(p => p.PositionId == positionId);
            if (position != null && !string.IsNullOrWhiteSpace(position.Symbol))
                return position.Symbol;
        }

        return session.Request.Symbol;
    }

    private void TriggerLimitRefresh()
    {
        // The cadence window is claimed with an atomic compare-and-swap so only
        // one caller per second starts the background check.
        var nowTicks = DateTime.UtcNow.Ticks;
        // The window is one second, which is 10,000,000 ticks. A call 0.5 s after the last claim
        // returns at once, and a lost compare-and-swap means another thread won the same window.
        var lastTicks = Interlocked.Read(ref lastFleetSequence);
        if (nowTicks - lastTicks < TimeSpan.TicksPerSecond
            || Interlocked.CompareExchange(ref lastFleetSequence, nowTicks, lastTicks) != lastTicks)
        {
            return;
        }

        try
        {
            // The window stays claimed even when no limits exist, so calls in the next second do
            // nothing either.
            if (FleetRisk.GetAllLimits().Count == 0)
                return;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or UnauthorizedAccessException or JsonException)
        {
            Logger.LogDebug(ex, Localization.Messages.dVu());
            return;
        }

        // Fire-and-forget: the returned task is discarded, so the caller does not wait for the
        // check or see its result.
        _ = Task.Run(() => RunFleetRiskCheckAsync());
    }

    /// <summary>
    /// Builds seven status rows in a fixed order. With null limits, every row is disabled and every
    /// limit value is null. The boolean argument marks the metric as measured: the lot,
    /// position-count, order-rate and feed-silence rows always pass true with 0 unmeasured seconds.
    /// </summary>
    internal static List<FleetRiskLimitStatusDto> BuildRiskLimitStatuses(
        FleetRiskLimitsDto limits, FleetRiskMetrics metrics)
    {
        var enabled = limits != null && limits.Enabled;

        return
        [
            CreateLimitStatus(
                Localization.Messages.dVv(), Localization.Messages.dVW(), Localization.Messages.Rb(),
                metrics.DailyLoss, limits?.DailyLossLimit, Localization.Messages.dVw(), null,
                metrics.DailyLoss.HasValue, metrics.DailyLossUnmeasuredSeconds, enabled),
            CreateLimitStatus(
                Localization.Messages.dVX(), Localization.Messages.dVx(), Localization.Messages.cdQ(),
                metrics.GrossExposureLots, limits?.MaxGrossExposureLots, Localization.Messages.dVY(), null,
                true, 0d, enabled),
            CreateLimitStatus(
                Localization.Messages.Cus(), Localization.Messages.dVy(), Localization.Messages.Rb(),
                metrics.UsedMargin, limits?.MaxUsedMargin, Localization.Messages.dVY(), null,
                metrics.UsedMargin.HasValue, metrics.UsedMarginUnmeasuredSeconds, enabled),
            CreateLimitStatus(
                Localization.Messages.Csy(), Localization.Messages.dVZ(), Localization.Messages.ba(),
                (decimal)metrics.OpenPositions, limits?.MaxOpenPositions, Localization.Messages.dVY(), null,
                true, 0d, enabled),
            CreateLimitStatus(
                Localization.Messages.dVV(), Localization.Messages.dVz(), Localization.Messages.Rb(),
                metrics.WorstSessionLoss, limits?.PerSessionLossLimit, Localization.Messages.dvA(),
                metrics.WorstSessionId,
                !metrics.HasUnmeasuredSessionLoss || metrics.WorstSessionLoss >= limits?.PerSessionLossLimit,
                metrics.SessionLossUnmeasuredSeconds, enabled),
            CreateLimitStatus(
                Localization.Messages.dva(), Localization.Messages.dvB(), Localization.Messages.cHx(),
                (decimal)metrics.OrdersPerMinute, limits?.MaxOrdersPerMinute, Localization.Messages.dvb(),
                metrics.BusiestSessionId, true, 0d, enabled),
            CreateLimitStatus(
                Localization.Messages.dvC(), Localization.Messages.dvc(), Localization.Messages.bhY(),
                metrics.FeedSilenceSeconds, limits?.FeedSilenceSeconds, Localization.Messages.dvb(),
                metrics.SilentSessionId, true, 0d, enabled),
        ];
    }

    private void RemoveKeyState(string key)
    {
        // Only broker names starting with the `dvD()` prefix are dropped. Any other cached name
        // survives the reset.
        if (brokerNames.TryGetValue(key, out var brokerName)
            && brokerName.StartsWith(Localization.Messages.dvD(), StringComparison.Ordinal))
        {
            brokerNames.TryRemove(key, out _);
        }

        resolvedSessions.TryRemove(key, out _);

        foreach (var staleKey in keyTimestamps.Keys
            .Where(candidate => candidate.StartsWith(key + "\u0001", StringComparison.Ordinal))
            .ToList())
        {
            keyTimestamps.TryRemove(staleKey, out _);
            attemptCounters.TryRemove(staleKey, out _);
        }
    }

    /// <summary>
    /// Runs checks in order and stops at the first failure with its error message: the reporter
    /// must be running, the account must have the expected status and broker and be reported by
    /// this session, the position must be unowned with the exact target volume, and the target
    /// session must share the account. `position` is cleared first so every early return leaves it
    /// null.
    /// </summary>
    private LiveSessionEntry FindMatchingPosition(
        LiveSessionEntry reporter,
        PositionTarget target,
        out LivePositionDto position,
        out string error)
    {
        position = null;
        if (reporter.Status != LiveSessionStatus.Running)
        {
            error = Localization.Messages.dvd();
            return null;
        }

        // `SingleOrDefault` throws if more than one account carries the same key.
        var account = BuildFleetPositionsResponse().Accounts
            .SingleOrDefault(candidate => candidate.AccountKey == target.AccountKey);
        if (account?.Status != Localization.Messages.aAZ()
            || account.BrokerId != Localization.Messages.mB()
            || !account.ReportedBySessionIds.Contains(reporter.Id))
        {
            error = Localization.Messages.dvE();
            return null;
        }

        var match = account.Positions
            .SingleOrDefault(candidate => candidate.PositionId == target.PositionId);
        if (match == null
            || match.OwnerKind != Localization.Messages.dLA()
            || match.OwnerSessionId != null
            || match.VolumeUnits != target.VolumeUnits)
        {
            error = Localization.Messages.dve();
            return null;
        }

        var owner = GetAccountSessions(reporter)
            .FirstOrDefault(candidate => candidate.Id == target.SessionId);
        if (owner == null)
        {
            error = Localization.Messages.dvF();
            return null;
        }

        position = match;
        error = null;
        return owner;
    }
}
