/*
 * Keeps broker-side position protection in step with local tracking for a live session, matches
 * execution events to local orders, records order updates in a bounded set, clears per-position
 * state when a position closes, and tells whether a position id is still referenced. All of these
 * methods read and write the per-position dictionaries held on the LiveSessionEntry.
 * UpdatePositionProtection compares the working stop-loss and take-profit orders with the tracked
 * position. It writes a new status into the position stores only when some field differs.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using WELVORO.CTrader;
using WELVORO.Core;
using WELVORO.Core.LiveBroker;
using WELVORO.Api.Models;
using Google.Protobuf;
using OpenAPI.Net;
using PlatformSdk = WELVORO.Platform.Contracts;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : WELVORO.Api.Services.AccountFigures.IAccountFiguresTargetSource, IDisposable, WELVORO.Api.Services.Notifications.INotificationActionExecutor
{
    /// <summary>
    /// Compares the broker's working protection orders with the tracked position and
    /// stores the resulting protection status when it changed.
    /// </summary>
    private bool UpdatePositionProtection(LiveSessionEntry session, long positionId)
    {
        // sideMatch.A is set once the position's side is known, and its xza predicate then filters
        // the broker's working orders.
        var sideMatch = new SideMatchContext();
        // Each guard below returns false, which callers read as no stored status having changed.
        if (!Bl(session))
        {
            return false;
        }
        if (bP(session))
        {
            return false;
        }
        if (positionId <= 0L)
        {
            return false;
        }
        if (!br(session))
        {
            return false;
        }
        // Broker clients that lack the protection-order capability cannot be checked, so the
        // method stops here.
        if (!WELVORO.Core.LiveBroker.LiveBrokerCapabilities.TryGet<WELVORO.Core.LiveBroker.ILiveBrokerProtectionOrderSource>(session.BrokerClient, out var protectionSource))
        {
            return false;
        }

        // A position may sit in uio, uin or both. Owned takes precedence for reading, but each
        // store that holds it is compared and rewritten on its own further down.
        var hasOwned = session.uio.TryGetValue(positionId, out var owned);
        var hasBroker = session.uin.TryGetValue(positionId, out var broker);
        var position = owned ?? broker;
        if (position is null)
        {
            return false;
        }
        // A position with no volume is skipped, since the coverage checks compare order volume
        // against it.
        if (position.VolumeUnits <= 0L)
        {
            return false;
        }

        sideMatch.A = string.Equals(position.Side, global::Localization.Messages.kE(), StringComparison.OrdinalIgnoreCase);
        var workingOrders = protectionSource.GetWorkingProtectionOrders(positionId).Where(sideMatch.xza).ToArray();
        var stopOrders = workingOrders.Where(order => order.IsStopLoss).ToArray();
        var takeProfitOrders = workingOrders.Where(order => order.IsTakeProfit).ToArray();
        // A level is reported only when every order of that kind shares one price. For example,
        // stops at 1.1000 and 1.0950 give two distinct prices, so stopLoss becomes null, while
        // stopVolume still sums both.
        var stopPrices = stopOrders.Select(order => order.Price).Distinct().ToArray();
        var takeProfitPrices = takeProfitOrders.Select(order => order.Price).Distinct().ToArray();
        var stopVolume = stopOrders.Sum(order => order.VolumeUnits);
        var takeProfitVolume = takeProfitOrders.Sum(order => order.VolumeUnits);
        decimal? stopLoss = stopPrices.Length == 1 ? stopPrices[0] : null;
        decimal? takeProfit = takeProfitPrices.Length == 1 ? takeProfitPrices[0] : null;
        var levels = new ProtectionLevels(stopLoss, takeProfit);

        ProtectionRequirements requirements;
        // Requirements come from TryResolveRequirements when the position id equals
        // session.BrokerSymbolId, and from the tracked order otherwise.
        var hasRequirements = positionId == session.BrokerSymbolId
            ? TryResolveRequirements(session, positionId, out requirements)
            : TryLoadTrackedOrder(session, positionId, position.Label, out requirements);

        string status;
        string? issue;
        if (!hasRequirements)
        {
            status = DescribeMissingProtection(session, positionId, levels, position.Label);
            issue = a(session, positionId, levels, position.Label);
        }
        else if (requirements.IsIntentionallyUnprotected)
        {
            status = global::Localization.Messages.dSW();
            issue = null;
        }
        else
        {
            // A required leg counts as covered only when its orders' summed volume reaches the
            // position volume. For a 100000-unit position, stops of 60000 and 40000 cover it, but
            // a single 50000 stop does not.
            var stopCovered = !requirements.RequiresStopLoss
                || (stopOrders.Length != 0 && stopVolume >= position.VolumeUnits);
            var takeProfitCovered = !requirements.RequiresTakeProfit
                || (takeProfitOrders.Length != 0 && takeProfitVolume >= position.VolumeUnits);
            if (stopCovered && takeProfitCovered)
            {
                status = DescribeMissingProtection(session, positionId, levels, position.Label);
                issue = a(session, positionId, levels, position.Label);
            }
            else
            {
                status = global::Localization.Messages.CfS();
                // There are at most two entries, one per uncovered leg. They are joined with the
                // aJN separator and wrapped between dSw and Bc.
                var issues = new List<string>(2);
                if (requirements.RequiresStopLoss && !stopCovered)
                {
                    issues.Add(global::Localization.Messages.dlB());
                }
                if (requirements.RequiresTakeProfit && !takeProfitCovered)
                {
                    issues.Add(global::Localization.Messages.dla());
                }
                issue = global::Localization.Messages.dSw()
                    + string.Join(global::Localization.Messages.aJN(), issues)
                    + global::Localization.Messages.Bc();
            }
        }

        var changed = false;
        // Each store is rewritten through trx only when status, issue, stop-loss or take-profit
        // differs, so unchanged positions cause no writes.
        if (hasOwned && owned is not null
            && (!string.Equals(owned.ProtectionStatus, status, StringComparison.Ordinal)
                || !string.Equals(owned.ProtectionIssue, issue, StringComparison.Ordinal)
                || owned.StopLoss != stopLoss
                || owned.TakeProfit != takeProfit))
        {
            session.uio[positionId] = trx(owned, stopLoss, takeProfit, status, issue);
            changed = true;
        }

        if (hasBroker && broker is not null
            && (!string.Equals(broker.ProtectionStatus, status, StringComparison.Ordinal)
                || !string.Equals(broker.ProtectionIssue, issue, StringComparison.Ordinal)
                || broker.StopLoss != stopLoss
                || broker.TakeProfit != takeProfit))
        {
            session.uin[positionId] = trx(broker, stopLoss, takeProfit, status, issue);
            changed = true;
        }

        if (!changed)
        {
            return changed;
        }

        // The computed levels are saved under the position id only when at least one store
        // changed.
        session.ujz[positionId] = levels;
        return changed;
    }

    /// <summary>
    /// Finds the local order that belongs to the position named by an execution event.
    /// </summary>
    private static long? FindMatchingOrderId(LiveSessionEntry session, ProtoOAExecutionEvent executionEvent)
    {
        var match = new OrderMatchContext();
        // match.A holds the position id taken from the event by C. Without one there is nothing to
        // match.
        match.A = C(executionEvent);
        if (!match.A.HasValue)
        {
            return null;
        }

        // uiy is searched before uil. FirstOrDefault on a dictionary yields a default pair with
        // Key 0 when nothing matches, which the greater-than-zero checks exclude.
        var trackedOrderId = session.uiy.FirstOrDefault(match.xzc).Key;
        if (trackedOrderId > 0L)
        {
            return trackedOrderId;
        }

        var liveOrderId = session.uil.FirstOrDefault(match.xzd).Key;
        if (liveOrderId > 0L)
        {
            return liveOrderId;
        }

        return null;
    }

    /// <summary>
    /// Remembers an order update once, keeping at most 2048 entries.
    /// </summary>
    private static void TrackOrderUpdate(LiveSessionEntry session, ProtoOAOrder order)
    {
        // Locking ujd keeps the uje membership check and the ujf queue in step when updates arrive
        // concurrently.
        lock (session.ujd)
        {
            // uje works as a set of order ids, so a repeated order id is ignored here.
            if (!session.uje.TryAdd(order.OrderId, (byte)0))
            {
                return;
            }

            // Orders without an update timestamp are stamped with the current time in Unix
            // milliseconds.
            var updatedAt = order.UtcLastUpdateTimestamp > 0L
                ? order.UtcLastUpdateTimestamp
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            session.ujf.Enqueue((order.OrderId, updatedAt));

            // Eviction is oldest first. When the 2049th id arrives, the earliest is dequeued and
            // dropped from uje, so it could be tracked again later. Checksum keeps the largest
            // timestamp among evicted entries.
            while (session.ujf.Count > 2048)
            {
                var evicted = session.ujf.Dequeue();
                session.uje.TryRemove(evicted.Item1, out _);
                session.Checksum = Math.Max(session.Checksum, evicted.Item2);
            }
        }
    }

    /// <summary>
    /// Drops all tracking for a closed position.
    /// </summary>
    private void RefreshOpenPositions(LiveSessionEntry session, long positionId)
    {
        // Non-positive ids never name a position, so nothing is cleared.
        if (positionId <= 0L)
        {
            return;
        }

        // Tracked orders are removed only when @as(session) is false. Looping over a ToArray
        // snapshot lets entries be removed while iterating.
        if (!@as(session))
        {
            var trackedOrders = session.uiy.ToArray();
            for (var index = 0; index < trackedOrders.Length; index++)
            {
                var trackedOrder = trackedOrders[index];
                if (trackedOrder.Value.CTraderPositionId == positionId)
                {
                    session.uiy.TryRemove(trackedOrder.Key, out _);
                }
            }
        }

        // Every per-position store is cleared first, and OpenPositions is then recounted from uin,
        // so the count reflects the removal.
        session.uin.A(positionId, out _);
        session.uio.A(positionId, out _);
        session.ujy.TryRemove(positionId, out _);
        session.ujz.TryRemove(positionId, out _);
        G(session, positionId);
        session.OpenPositions = session.uin.Count;
    }

    /// <summary>
    /// Tells whether a position id is still referenced by tracked orders or pending work.
    /// </summary>
    private static bool IsPositionActive(LiveSessionEntry session, long positionId)
    {
        var lookup = new PositionIdContext();
        lookup.A = positionId;
        // Non-positive ids are never active.
        if (lookup.A <= 0L)
        {
            return false;
        }
        // When t returns true for the venue's provider id, or for the request's broker id if no
        // venue options exist, the position is reported inactive without checking references.
        if (t(session.BrokerVenueOptions?.ProviderId ?? session.Request.BrokerId))
        {
            return false;
        }
        // References are checked in order: tracked orders via xzg, uja values, ujc keys, then ujw
        // values via xzh. The first hit returns true.
        if (session.uiy.Values.Any(lookup.xzg))
        {
            return true;
        }
        if (session.uja.Values.Contains(lookup.A))
        {
            return true;
        }
        if (session.ujc.ContainsKey(lookup.A))
        {
            return true;
        }
        return session.ujw.Values.Any(lookup.xzh);
    }
}
