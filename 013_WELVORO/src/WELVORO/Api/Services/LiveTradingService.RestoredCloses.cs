/*
 * Rebuilds trades that closed while the service was down and matches broker close deals to them.
 * RecordRestoredClose turns close and open audit events into a closed trade in the session's
 * RestoredTrades. When a result is still expected, it also restores a pending-close trade in the
 * engine and records a PendingBrokerClose. IsMatchingCloseDeal decides whether a broker deal
 * settles such a pending close, and uses IsSharedPositionOpen to leave deals to other sessions on
 * the same SharedBrokerKey. ResolveEntryTime chooses the entry time, and EnsureCheckpointReady
 * throws unless initialization and checkpoint state allow work.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services;

public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
{
    /// <summary>
    /// Checks run in order and the first one that fails returns false, so the cheap field checks
    /// come before the lock and the scans across sessions.
    /// </summary>
    private bool IsMatchingCloseDeal(
        LiveSessionEntry session,
        PendingBrokerClose pending,
        ProtoOADeal deal)
    {
        if (deal.SymbolId != session.BrokerSymbolId)
            return false;

        var dealStatus = deal.DealStatus;
        if (dealStatus is not (ProtoOADealStatus.Filled or ProtoOADealStatus.PartiallyFilled))
            return false;

        if (deal.ExecutionPrice <= 0d || deal.ExecutionTimestamp <= 0L)
            return false;

        if (session.PendingCloseSettlementDealIds.ContainsKey(deal.DealId) ||
            session.DealIdsClosedBeforeRestart.ContainsKey(deal.DealId))
            return false;

        // A long position is closed by a sell and a short position by a buy, so a deal on the same
        // side as the trade never matches.
        var closingSide = pending.Direction == TradeDirection.Long
            ? ProtoOATradeSide.Sell
            : ProtoOATradeSide.Buy;
        if (deal.TradeSide != closingSide)
            return false;

        var brokerPositionId = pending.BrokerPositionId;
        // When the pending close knows its broker position, the deal must belong to that position;
        // when it does not, the order-ownership checks at the end decide.
        if (brokerPositionId.HasValue && deal.PositionId != brokerPositionId.GetValueOrDefault())
            return false;

        if (deal.ClosePositionDetail == null && RequiresClosePositionDetail(session))
            return false;

        // The execution must fall inside the trade's span, widened by AccountSnapshotInterval on
        // both sides. For example, with a one-minute interval, entry at 10:00 and close at 10:30,
        // deals from 9:59 to 10:31 pass.
        var executedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(deal.ExecutionTimestamp).UtcDateTime;
        if (executedAtUtc < pending.EntryTimeUtc - AccountSnapshotInterval ||
            executedAtUtc > pending.ClosedAtUtc + AccountSnapshotInterval)
            return false;

        // Both sets are read while holding the session's DealAttributionGate, and a deal already
        // in either set is never matched again.
        lock (session.DealAttributionGate)
        {
            if (session.ReflectedDealIds.ContainsKey(deal.DealId) ||
                session.AttributedCloseDealIds.ContainsKey(deal.DealId))
                return false;
        }

        // A known position id has already tied the deal to this trade, so ownership of the order
        // is not checked.
        if (pending.BrokerPositionId.HasValue)
            return true;

        // Without a position id, a deal whose order is tracked by another session sharing the
        // broker key is left to that session.
        if (IsSharedPositionOpen(session, deal.OrderId))
            return false;

        if (TracksOwnedOrders(session))
            return session.TrackedOrders.Values.Any(order => order.OrderId == deal.OrderId);

        return true;
    }

    /// <summary>
    /// Returns true only when a different active session with an ordinally equal SharedBrokerKey
    /// tracks an order with this id. Non-positive ids never match.
    /// </summary>
    private bool IsSharedPositionOpen(LiveSessionEntry session, long orderId)
    {
        if (orderId <= 0L)
            return false;

        foreach (var other in GetActiveSessions())
        {
            if (ReferenceEquals(other, session) ||
                !string.Equals(other.SharedBrokerKey, session.SharedBrokerKey, StringComparison.Ordinal))
                continue;

            if (other.TrackedOrders.Values.Any(order => order.OrderId == orderId))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when the metadata is a JSON object whose named property is the literal
    /// true. A positive exit price, blank metadata or malformed JSON gives false.
    /// </summary>
    private static bool ReadMetadataFlag(LiveTradeAuditEventDto auditEvent, string propertyName)
    {
        var exitPrice = auditEvent.ExitPrice;
        if (exitPrice.HasValue && exitPrice.GetValueOrDefault() > 0m)
            return false;

        if (string.IsNullOrWhiteSpace(auditEvent.MetadataJson))
            return false;

        try
        {
            using var metadata = JsonDocument.Parse(auditEvent.MetadataJson);
            var root = metadata.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty(propertyName, out var value) &&
                   value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false for a non-positive or already restored trade id, and true once the trade is
    /// added, even when later steps are skipped.
    /// </summary>
    private bool RecordRestoredClose(
        LiveSessionEntry session,
        LiveTradeAuditEventDto closeEvent,
        LiveTradeAuditEventDto? openEvent,
        string tradeSide,
        decimal entryPrice,
        decimal quantity,
        bool resultUnavailable = false)
    {
        var tradeId = closeEvent.WelvoroTradeId;
        if (tradeId <= 0L || session.RestoredTrades.ContainsKey(tradeId))
            return false;

        // A side equal to the gD message text, ignoring case, maps to Short, and any other text
        // maps to Long.
        var direction = string.Equals(tradeSide, Localization.Messages.gD(), StringComparison.OrdinalIgnoreCase)
            ? TradeDirection.Short
            : TradeDirection.Long;
        var entryTime = ResolveEntryTime(closeEvent, openEvent);
        var exitTime = closeEvent.EventTimeUtc;

        var trade = new LiveTradeDto
        {
            InstrumentId = GetInstrumentId(session),
            ExecutionAccountId = GetExecutionAccountId(session),
            Id = tradeId,
            Symbol = closeEvent.Instrument,
            Direction = direction == TradeDirection.Long ? Localization.Messages.gc() : Localization.Messages.gD(),
            EntryTime = entryTime,
            EntryPrice = entryPrice,
            ExitTime = exitTime,
            Quantity = quantity,
            IsOpen = false,
            ResultPending = !resultUnavailable,
            ResultUnavailable = resultUnavailable
        };
        // TryAdd still guards the case where the same id is added between the ContainsKey check
        // and this line.
        if (!session.RestoredTrades.TryAdd(tradeId, trade))
            return false;

        // With no result expected, the trade lives only in RestoredTrades, with no engine trade
        // and no pending broker close.
        if (resultUnavailable)
            return true;

        decimal nativeQuantity;
        try
        {
            // If the lots cannot be converted to native units, the trade stays recorded but
            // nothing waits for a settlement deal.
            nativeQuantity = GetQuantityContract(session).ConvertLotsToNative(quantity);
        }
        catch (Exception)
        {
            return true;
        }

        var engine = session.Engine;
        if (engine != null)
        {
            lock (session.EngineGate)
            {
                var symbol = GetSessionSymbol(session);
                engine.Orders.RestorePendingCloseTrade(
                    new Trade(symbol, direction, entryTime, entryPrice, nativeQuantity, engine.Orders.GetContractSize(symbol))
                    {
                        Id = tradeId,
                        ExitTime = exitTime,
                        ResultPending = true
                    });
            }
        }

        session.PendingCloseAuditRunIds[tradeId] = closeEvent.StrategyRunId;

        // The position id comes from metadata, truncated to long, or else from CTraderPositionId.
        // A non-positive value is stored as null, so matching then falls back to order ownership.
        var metadataPositionId = ExtractDecimalMetadata(closeEvent.MetadataJson, Localization.Messages.dsT());
        long? positionId = metadataPositionId.HasValue
            ? (long)metadataPositionId.GetValueOrDefault()
            : null;
        positionId ??= closeEvent.CTraderPositionId;

        session.PendingBrokerCloses[tradeId] = new PendingBrokerClose(
            tradeId,
            positionId > 0L ? positionId : null,
            direction,
            nativeQuantity,
            entryTime,
            exitTime,
            true);
        return true;
    }

    /// <summary>
    /// Uses the open event's time first, then a metadata entry time parsed as invariant-culture UTC
    /// if it is not after the close. Otherwise it uses the close time, which gives a zero-length
    /// trade.
    /// </summary>
    internal static DateTime ResolveEntryTime(LiveTradeAuditEventDto closeEvent, LiveTradeAuditEventDto? openEvent)
    {
        if (openEvent != null)
            return openEvent.EventTimeUtc;

        if (!string.IsNullOrWhiteSpace(closeEvent.MetadataJson))
        {
            try
            {
                using var metadata = JsonDocument.Parse(closeEvent.MetadataJson);
                var root = metadata.RootElement;
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty(Localization.Messages.CYk(), out var entryTimeElement) &&
                    entryTimeElement.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(
                        entryTimeElement.GetString(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var entryTime) &&
                    entryTime <= closeEvent.EventTimeUtc)
                {
                    return DateTime.SpecifyKind(entryTime, DateTimeKind.Utc);
                }
            }
            catch (JsonException)
            {
            }
        }

        return closeEvent.EventTimeUtc;
    }

    /// <summary>
    /// Throws while initializationState is non-zero, and then throws under syncRoot if the current
    /// checkpoint status equals any of five message values. Any other status returns normally.
    /// </summary>
    private void EnsureCheckpointReady()
    {
        if (Volatile.Read(ref initializationState) != 0)
            throw new InvalidOperationException(Localization.Messages.dwW());

        lock (syncRoot)
        {
            var status = ReleaseCheckpointStore.GetCurrent()?.Status;
            if (status == Localization.Messages.DID() ||
                status == Localization.Messages.CBz() ||
                status == Localization.Messages.dwX() ||
                status == Localization.Messages.dww() ||
                status == Localization.Messages.dwx())
            {
                throw new InvalidOperationException(Localization.Messages.dwY());
            }
        }
    }
}
