/*
 * Turns native order commands into broker calls and tracks trades whose close result is still
 * pending until the broker's closed deals confirm them. Pending closes are stored per session by
 * trade id, with a side map from broker position id to observation time that is pruned after a
 * timeout. A periodic pass finds sessions with expired pending closes and, on a background task
 * under the session's engine gate, refreshes positions and orders and then scans closed deals.
 * Deal matching runs under a per-session lock and confirms a close only when matching deal volumes
 * add up exactly to its quantity.
 */
using WELVORO.Alpaca;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.LiveBroker;
using WELVORO.Core.Models;
using WELVORO.Engine.Native;
using Microsoft.Extensions.Logging;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Side and kind are mapped first, then the route picks the broker call. Any unmapped side,
    /// kind or route throws an InvalidOperationException marked as not sent, so callers can tell
    /// nothing reached the broker.
    /// </summary>
    internal static Task<ProtoOAExecutionEvent> PlaceOrderAsync(
        ILiveBrokerClient client,
        NativeLiveOrderCommand command,
        string label,
        string comment,
        BrokerEntryProtection protection,
        CancellationToken cancellationToken)
    {
        var side = command.Side switch
        {
            NativeLiveOrderSide.Buy => ProtoOATradeSide.Buy,
            NativeLiveOrderSide.Sell => ProtoOATradeSide.Sell,
            _ => throw LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new("Native order command did not specify a valid side.")),
        };
        // Kind is resolved even for the Market route, which ignores orderType, so a command with
        // an invalid kind fails on every route.
        var orderType = command.Kind switch
        {
            NativeLiveOrderKind.Market => ProtoOAOrderType.Market,
            NativeLiveOrderKind.Limit => ProtoOAOrderType.Limit,
            NativeLiveOrderKind.Stop => ProtoOAOrderType.Stop,
            NativeLiveOrderKind.StopLimit => ProtoOAOrderType.StopLimit,
            _ => throw LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new("Native order command did not specify a valid order kind.")),
        };
        // The Market route passes no prices. The Pending route passes both limit and stop prices
        // and leaves it to the client to use the ones the order type needs.
        return command.Route switch
        {
            NativeLiveOrderRoute.Market => client.PlaceMarketOrderAsync(command.SymbolId, side, command.VolumeUnits, label, comment, protection, command.ExtendedHours, cancellationToken),
            NativeLiveOrderRoute.Pending => client.PlacePendingOrderAsync(command.SymbolId, orderType, side, command.VolumeUnits, command.LimitPrice, command.StopPrice, label, comment, protection, command.ExtendedHours, cancellationToken),
            NativeLiveOrderRoute.Custom => PlaceCustomRouteOrderAsync(client, command, orderType, side, label, comment, protection, cancellationToken),
            _ => throw LiveBrokerExceptionData.MarkSubmissionNotSent<InvalidOperationException>(new("Native order command did not specify a valid route.")),
        };
    }

    /// <summary>
    /// Returns true with a null value when neither key is present or its value is null. Otherwise
    /// the value is trimmed and lowercased, so " GTC " becomes "gtc".
    /// </summary>
    private static bool TryResolveTimeInForce(
        LiveSessionEntry session,
        IReadOnlyDictionary<string, object?> parameters,
        out string? timeInForce,
        out string? error)
    {
        timeInForce = null;
        error = null;
        // When neither key exists, FirstOrDefault yields a default pair whose Value is null, which
        // takes the early return. If both keys exist, whichever the dictionary enumerates first
        // wins.
        var entry = parameters.FirstOrDefault(static pair => pair.Key is "timeInForce" or "expirationType");
        if (entry.Value == null) { return true; }
        timeInForce = entry.Value.ToString()?.Trim().ToLowerInvariant();
        // The capability check comes before the blank check, so a broker without time-in-force
        // support rejects even a whitespace-only value.
        if (!LiveBrokerCapabilities.TryGet<ILiveBrokerTimeInForceOrders>(session.BrokerClient, out var timeInForceOrders))
        {
            error = $"Broker does not support the requested {timeInForce} time-in-force.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(timeInForce)) { return true; }
        // The comparison is ordinal against the lowercased value, so entries in
        // SupportedTimeInForce must be lowercase to match.
        if (!timeInForceOrders.SupportedTimeInForce.Contains(timeInForce, StringComparer.Ordinal))
        {
            error = $"Broker does not support the requested {timeInForce} time-in-force.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only trades still marked ResultPending are recorded. Registering the same trade again
    /// replaces its entry.
    /// </summary>
    private void RegisterPendingClose(LiveSessionEntry session, Trade trade, long? brokerPositionId, bool isManual = false)
    {
        if (!trade.ResultPending) { return; }
        var exitTime = trade.ExitTime;
        var now = DateTime.UtcNow;
        // The observation time is the later of the exit time and now. A future exit time therefore
        // delays expiry, while a past one is clamped to now.
        var observedAt = exitTime.HasValue && exitTime.Value > now ? exitTime.Value : now;
        // Null, zero or negative broker position ids become null, and only a positive id is added
        // to the position-id side map.
        var pendingClose = new PendingBrokerClose(trade.Id, brokerPositionId > 0 ? brokerPositionId : null, trade.Direction, trade.Quantity, trade.EntryTime, observedAt, isManual);
        session.PendingBrokerCloses[trade.Id] = pendingClose;
        if (pendingClose.BrokerPositionId.HasValue) { session.PendingCloseBrokerPositionIds[pendingClose.BrokerPositionId.Value] = observedAt; }
        Logger.LogInformation(
            "Recorded close result-pending for session {SessionId}: {Direction} {Quantity:0.########} {Symbol} trade={TradeId}, brokerPosition={PositionId}",
            session.Id,
            trade.Direction,
            trade.Quantity,
            session.Symbol,
            trade.Id,
            brokerPositionId);
        // Reconciliation runs right away against a copied array of recently seen close deals, so a
        // deal that arrived before this registration can confirm it without waiting for the
        // periodic pass.
        this.PruneStaleAccounts(session, [.. session.RecentBrokerCloseDeals.Values]);
        PruneExpiredCloses(session, now);
    }

    /// <summary>
    /// Drops position-id entries older than AccountSnapshotTimeout unless a pending close still
    /// refers to that position.
    /// </summary>
    private static void PruneExpiredCloses(LiveSessionEntry session, DateTime now)
    {
        foreach (var (positionId, observedAt) in session.PendingCloseBrokerPositionIds)
        {
            if (now - observedAt < AccountSnapshotTimeout)
            {
                continue;
            }

            if (session.PendingBrokerCloses.Values.Any(close => close.BrokerPositionId == positionId))
            {
                continue;
            }

            // The removal passes the observed time along with the id, so it targets the pair as it
            // was read.
            session.PendingCloseBrokerPositionIds.TryRemove(new(positionId, observedAt));
        }
    }

    private void ReconcilePendingCloses()
    {
        // This flag lets only one pass run at a time. An overlapping call returns at once, and the
        // finally clears the flag.
        if (Interlocked.Exchange(ref marketDataTick, 1) == 1) { return; }
        try
        {
        var now = DateTime.UtcNow;
        foreach (var session in GetActiveSessions())
        {
            if (session.PendingBrokerCloses.IsEmpty)
            {
                continue;
            }

            // A session is handled only when at least one of its pending closes has an ExpiresAt
            // at or before now.
            if (!session.PendingBrokerCloses.Values.Any(close => close.ExpiresAt <= now))
            {
                continue;
            }

            // This per-session flag allows one background reconciliation task per session. It is
            // reset in the task's outer finally, including when the task exits early.
            if (Interlocked.Exchange(ref session.ReconnectCount, 1) == 1)
            {
                continue;
            }

            // The task is not awaited. Only timeout and invalid-operation failures are caught and
            // logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // If the gate has been disposed, the task returns without releasing it.
                    // Release happens only after a wait has succeeded.
                    try { await session.EngineGate.WaitAsync().ConfigureAwait(false); }
                    catch (ObjectDisposedException) { return; }
                    try
                    {
                        if (session.StrategyLoopStopTask != null) { return; }
                        var openPositions = await session.BrokerClient.GetOpenPositionsAsync(
                            new(10_000, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)), CancellationToken.None).ConfigureAwait(false);
                        // The broker snapshot is replaced before any deal scan, so matching runs
                        // against current positions.
                        ReplaceBrokerSnapshot(session, openPositions);
                        // When no pending close still lacks ConfirmationESentToCore, which
                        // includes the case where none are left, only a second positions fetch is
                        // checked for a usable has-more flag. Otherwise orders are refreshed and
                        // closed deals are scanned.
                        if (!session.PendingBrokerCloses.Values.Any(close => !close.ConfirmationESentToCore))
                        {
                            var positionsTask = session.BrokerClient.GetOpenPositionsAsync(
                                new(11_000, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)), CancellationToken.None);
                            (await positionsTask.ConfigureAwait(false)).RequireHasMoreFlagUsable();
                        }
                        else
                        {
                            var openOrders = await session.BrokerClient.GetOpenOrdersAsync(
                                new(session.NextRequestId(), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)), CancellationToken.None).ConfigureAwait(false);
                            openOrders.RequireHasMoreFlagUsable();
                            ReplaceBrokerPendingOrders(session, openOrders);

                            // The scanner receives a factory that builds the closed-deals request
                            // from its snapshot. Its lookback starts
                            // BrokerReconciliationFirstScanLookback before now, and its result is
                            // discarded.
                            _ = await ScanClosedDealsAsync(
                                session,
                                (snapshot, ct) =>
                                {
                                    // A gate count of zero is read as the gate being held, which
                                    // is true here because this task holds it. In that case the
                                    // request carries the "positionReconciliation" tag.
                                    var engineGateHeld = session.EngineGate.CurrentCount == 0;
                                    // Only closes flagged IsSignificant become position, direction
                                    // and quantity signatures for the request.
                                    var closeSignatures = session.PendingBrokerCloses.Values
                                        .Where(static handle => handle.IsSignificant)
                                        .Select(static handle => new PositionCloseSignature(
                                            handle.BrokerPositionId,
                                            handle.Direction,
                                            handle.Quantity))
                                        .ToArray();
                                    return session.BrokerClient.GetClosedDealsAsync(
                                        CreateBrokerReconciliationOptions(snapshot, closeSignatures),
                                        ct,
                                        engineGateHeld ? "positionReconciliation" : null);
                                },
                                CancellationToken.None,
                                DateTime.UtcNow - BrokerReconciliationFirstScanLookback).ConfigureAwait(false);
                        }
                    }
                    catch (Exception e) when (e is TimeoutException or InvalidOperationException)
                    {
                        Logger.LogWarning(e, "Periodic broker reconciliation failed for live session {SessionId}", session.Id);
                    }
                    finally { session.EngineGate.Release(); }
                }
                finally { Volatile.Write(ref session.ReconnectCount, 0); }
            });
        }
        }
        finally { Volatile.Write(ref marketDataTick, 0); }
    }

    /// <summary>
    /// Does nothing when there are no pending closes or no deals.
    /// </summary>
    private void PruneStaleAccounts(
        LiveSessionEntry session,
        IReadOnlyCollection<ProtoOADeal> deals)
    {
        if (session.PendingBrokerCloses.IsEmpty || deals.Count == 0)
        { return; }
        // If the calling thread holds the monitor of the EngineGate object, matching moves to a
        // thread-pool task so this call does not block. Otherwise it runs inline. Both paths take
        // DealReconciliationLock.
        if (System.Threading.Monitor.IsEntered(session.EngineGate))
        {
            _ = Task.Run(() =>
            {
                lock (session.DealReconciliationLock)
                {
                    this.ReconcileDeals(session, deals);
                }
            });
            return;
        }
        var gate = session.DealReconciliationLock;
        var lockTaken = false;
        try
        {
            // With the ref flag, the finally exits the monitor only if Enter actually acquired it.
            System.Threading.Monitor.Enter(gate, ref lockTaken);
            this.ReconcileDeals(session, deals);
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(gate);
            }
        }
    }

    /// <summary>
    /// Pending closes are taken oldest first. For each one, matching deals are added in exit-time
    /// order while their converted volume still fits. A close is confirmed only on an exact total:
    /// for a pending quantity of 3 and deals of 2, 2 and 1, the first 2 is taken, the second 2 is
    /// skipped because it would make 4, and the 1 completes the match.
    /// </summary>
    private void ReconcileDeals(
        LiveSessionEntry session,
        IReadOnlyCollection<ProtoOADeal> deals)
    {
        if (session.PendingBrokerCloses.IsEmpty) { return; }
        // Only deals with a positive exit price and a blank close reason count. Each position
        // keeps just its latest deal by exit time, then deal id, so of two deals on one position
        // at 100 ms and 200 ms only the 200 ms deal remains.
        var closingDeals = deals
            .Where(static deal => deal.ExitPrice.HasValue &&
                deal.ExitPrice.Value > 0m &&
                string.IsNullOrWhiteSpace(deal.CloseReason))
            .GroupBy(static deal => deal.PositionId)
            .Select(static group => group
                .OrderByDescending(static deal => deal.ExitTimestampUnixMs)
                .ThenByDescending(static deal => deal.DealId)
                .First())
            .OrderBy(static deal => deal.ExitTimestampUnixMs)
            .ThenBy(static deal => deal.DealId)
            .ToArray();
        var pendingCloses = session.PendingBrokerCloses.Values
            .OrderBy(static close => close.ObservedAtUtc)
            .ToArray();
        for (var closeIndex = 0; closeIndex < pendingCloses.Length; closeIndex++)
        {
            var pendingClose = pendingCloses[closeIndex];
            var matchedDeals = new List<(ProtoOADeal Deal, decimal EffectiveVolumeUnits)>();
            var matchedQuantity = 0m;
            for (var dealIndex = 0; dealIndex < closingDeals.Length; dealIndex++)
            {
                var deal = closingDeals[dealIndex];
                if (!IsMatchingCloseDeal(session, pendingClose, deal))
                {
                    continue;
                }

                decimal volume;
                try
                {
                    // If a deal's volume cannot be converted, the deal is skipped and the close
                    // does not fail.
                    volume = GetQuantityContract(session, deal.SymbolId).ConvertTransportToNative(GetDealVolume(deal));
                }
                catch (Exception)
                {
                    continue;
                }
                if (volume <= decimal.Zero) { continue; }
                // An oversized deal is skipped, but the scan goes on so smaller later deals can
                // still complete the quantity.
                if (matchedQuantity + volume > pendingClose.NativeQuantity)
                {
                    continue;
                }

                matchedDeals.Add((deal, volume));
                matchedQuantity += volume;
                if (matchedQuantity == pendingClose.NativeQuantity) { break; }
            }
            // At least one matched deal is also required, so a zero quantity is never confirmed by
            // an empty match.
            if (matchedQuantity != pendingClose.NativeQuantity || matchedDeals.Count == 0) { continue; }
            this.ConfirmPendingClose(session, pendingClose, matchedDeals);
        }
    }
}
