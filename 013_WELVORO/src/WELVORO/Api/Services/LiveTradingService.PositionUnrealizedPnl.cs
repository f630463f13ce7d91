using WELVORO.Api.Models;
using WELVORO.Core.LiveBroker;
using Google.Protobuf.Collections;

namespace WELVORO.Api.Services;

// LiveTradingService partial: per-position unrealized P&L. Brokers that expose an
// ILiveBrokerPositionUnrealizedPnlSource which pushes changes are subscribed to; a source
// that does not push is polled by a background task instead.

public sealed partial class LiveTradingService
{
    /// <summary>
    /// Wires the broker's per-position unrealized-P&L source for a connection: subscribes to its
    /// change event when it pushes, otherwise starts the polling task (once).
    /// </summary>
    private void SubscribeToUnrealizedPnl(PositionKey connection)
    {
        // Market-data-only connections carry no positions.
        if (connection.isMarketDataOnly) return;
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerPositionUnrealizedPnlSource>(connection.BrokerClient, out var source)) return;
        lock (connection.stateLock)
        {
            // A running poll task means this connection is already wired, so a second poller is
            // never started.
            if (connection.PositionUnrealizedPnlPollTask != null) return;
            if (source.PushesPositionUnrealizedPnl)
            {
                connection.PositionUnrealizedPnlPushHandler = (_, update) => CachePositionUnrealizedPnl(connection, update);
                source.PositionUnrealizedPnlChanged += connection.PositionUnrealizedPnlPushHandler;
            }
            else
            {
                connection.PositionUnrealizedPnlPollTask = Task.Run(() => PollPositionUnrealizedPnlAsync(connection, source));
            }
        }
    }

    /// <summary>
    /// Records the connection's open broker position ids from a reconcile and drops cached
    /// unrealized-P&L figures of positions that are no longer open.
    /// </summary>
    private void BuildTargetFromEntries(PositionKey connection, IReadOnlyList<ProtoOAPosition> positions)
    {
        if (connection.isMarketDataOnly) return;
        var openIds = positions
            .Where(position => position.PositionId > 0)
            .Select(position => position.PositionId)
            .Distinct()
            .Order()
            .ToArray();
        bool changed;
        lock (connection.stateLock)
        {
            // The ids are filtered, de-duplicated and sorted first, so this compares as sets:
            // reconciles listing the same positions in a different order count as unchanged and
            // don't raise OnOpenPositionIdsChanged.
            changed = !connection.OpenBrokerPositionIds.AsSpan().SequenceEqual(openIds);
            if (changed)
            {
                connection.OpenBrokerPositionIds = openIds;
            }
        }
        // With no open positions, every cached figure is stale.
        if (openIds.Length == 0)
        {
            if (!connection.LatestPositionUnrealizedPnl.IsEmpty)
            {
                connection.LatestPositionUnrealizedPnl.Clear();
            }
        }
        else
        {
            var openSet = openIds.ToHashSet();
            foreach (var positionId in connection.LatestPositionUnrealizedPnl.Keys)
            {
                if (!openSet.Contains(positionId))
                {
                    connection.LatestPositionUnrealizedPnl.TryRemove(positionId, out _);
                }
            }
        }
        if (changed)
        {
            OnOpenPositionIdsChanged(connection);
        }
    }

    /// <summary>
    /// The connection's open broker position ids; falls back to the last reconcile when none
    /// have been recorded yet.
    /// </summary>
    private long[] GetOpenPositionIds(PositionKey connection)
    {
        lock (connection.stateLock)
        {
            // This returns the stored array itself, so callers must not modify it.
            if (connection.OpenBrokerPositionIds.Length != 0)
            {
                return connection.OpenBrokerPositionIds;
            }
            // The ids are derived the same way as in a reconcile. For example, ids {7, 3, 7, 0}
            // give [3, 7].
            var positions = connection.LastReconcile?.Position;
            if (positions != null && positions.Count > 0)
            {
                return positions
                    .Where(position => position.PositionId > 0)
                    .Select(position => position.PositionId)
                    .Distinct()
                    .Order()
                    .ToArray();
            }
            return Array.Empty<long>();
        }
    }

    /// <summary>
    /// Caches a broker-reported per-position unrealized P&L and republishes the position when
    /// its figures changed.
    /// </summary>
    private void CachePositionUnrealizedPnl(PositionKey connection, LiveBrokerPositionUnrealizedPnl update)
    {
        // Ids of zero or less are ignored, matching the filter used when recording open ids.
        if (update.PositionId <= 0) return;
        // Once the connection is stopping, late updates are neither cached nor published.
        if (connection.isStopping) return;
        var previous = connection.LatestPositionUnrealizedPnl.TryGetValue(update.PositionId, out var cached) ? cached : null;
        // Repeats with the same net and gross figures are dropped, so a change in market price
        // alone does not republish.
        if (previous != null
            && previous.NetUnrealizedPnl == update.NetUnrealizedPnl
            && previous.GrossUnrealizedPnl == update.GrossUnrealizedPnl)
        {
            return;
        }
        connection.LatestPositionUnrealizedPnl[update.PositionId] = update;
        PublishPositionsForIds(connection, new ListWrappers.SingleItemList<long>(update.PositionId));
    }

    /// <summary>
    /// Applies the cached unrealized P&L of the given positions to every live session sharing
    /// the connection's broker and publishes the positions that changed.
    /// </summary>
    private void PublishPositionsForIds(PositionKey connection, IReadOnlyCollection<long> positionIds)
    {
        if (positionIds.Count == 0) return;
        RefreshSessionSnapshots();
        foreach (var session in sessions.Values)
        {
            if (session.Cts.IsCancellationRequested) continue;
            if (!IsPositionFeedActive(session)) continue;
            // Broker keys match case-insensitively.
            if (!string.Equals(session.SharedBrokerKey, connection.Key, StringComparison.OrdinalIgnoreCase)) continue;
            if (session.openPositions.IsEmpty) continue;

            var updated = new List<LivePositionDto>();
            foreach (var positionId in positionIds)
            {
                if (!connection.LatestPositionUnrealizedPnl.TryGetValue(positionId, out var pnl)) continue;
                if (!session.openPositions.TryGetValue(positionId, out var existing)) continue;
                // The session's own price and observation time win; the broker's values only fill
                // in when the session has none.
                var price = existing.CurrentPrice ?? pnl.MarketPrice;
                // Nothing to publish when neither the figure nor the price moved, so no trade
                // print is emitted.
                if (existing.UnrealizedPnl == pnl.NetUnrealizedPnl && existing.CurrentPrice == price) continue;
                var copy = CopyPositionWithPrice(
                    session.openPositions,
                    positionId,
                    existing,
                    price,
                    pnl.NetUnrealizedPnl,
                    existing.PriceObservedAtUtc ?? pnl.ObservedAtUtc,
                    GetSessionAccountId(session),
                    GetSessionBrokerName(session),
                    GetSessionAccountCurrency(session));
                if (copy != null)
                {
                    updated.Add(copy);
                }
            }
            if (updated.Count > 0)
            {
                ProcessTradePrints(session, updated);
            }
        }
    }
}
