/*
 * Connects broker spot events to per-position subscriptions, guards mutations on positions of one
 * specific provider, restores closed trades into a live session under deterministic ids, reads
 * numeric values from JSON metadata, and maps broker order ids back to local order ids. Shared
 * per-position state is read and written under each key's stateLock, while session collections are
 * probed with TryAdd and lookups. Order resolution tries explicit id links first and falls back to
 * the order label only after several consistency checks.
 */
using System;
using System.Linq;
using System.Text.Json;
using WELVORO.Api.Models;
using WELVORO.Api.Services.AccountFigures;
using WELVORO.Api.Services.Notifications;
using WELVORO.Core.Models;

namespace WELVORO.Api.Services
{
    public sealed partial class LiveTradingService : IAccountFiguresTargetSource, IDisposable, INotificationActionExecutor
    {
        /// <summary>
        /// Subscribes at most once per key, because the attached flag is checked and set under the
        /// key's lock. This keeps concurrent callers from registering the handler twice.
        /// </summary>
        private void AttachScreenerSpotFanout(LiveTradingService.PositionKey key)
        {
            EventHandler<ProtoOASpotEvent> handler = default;
            LiveTradingService.SpotSubscription subscription = new LiveTradingService.SpotSubscription();
            subscription.Service = this;
            subscription.Key = key;
            // With no SpotEventHandler set, nothing is attached and the flag stays false, so a
            // later call can still attach.
            if (SpotEventHandler == null)
                return;
            lock (subscription.Key.stateLock)
            {
                if (subscription.Key.ScreenerSpotFanoutAttached)
                    return;
                handler = subscription.OnSpotEvent;
                subscription.Key.BrokerClient.SpotEventReceived += handler;
                subscription.Key.ScreenerSpotFanoutHandler = handler;
                subscription.Key.ScreenerSpotFanoutAttached = true;
            }
        }

        private static void ValidateAuthoritativeAccount(LiveTradingService.PositionKey key)
        {
            // Keys of any other provider pass without checks.
            if (!string.Equals(key.ProviderId, Localization.Messages.mB(), StringComparison.Ordinal))
                return;
            Exception fault;
            bool blocked;
            // The three fields are read together under the lock as one snapshot, and the exception
            // is thrown after the lock is released.
            lock (key.stateLock)
            {
                fault = key.AuthoritativeAccountFault;
                blocked = fault != null
                    || key.AuthoritativeAccountCoordinator == null
                    || key.MutationAuthorityCts.IsCancellationRequested;
            }
            // Any recorded fault is passed on as the inner exception.
            if (blocked)
                throw new InvalidOperationException(Localization.Messages.dOu() + key.Key + Localization.Messages.Bc(), fault);
        }

        /// <summary>
        /// Returns true only when a closed trade with positive prices and quantity and an exit time
        /// is newly added to the session.
        /// </summary>
        private bool ShouldReconcileTrade(LiveTradingService.LiveSessionEntry session, LiveTradeDto trade, string seed)
        {
            if (trade.IsOpen)
                return false;
            if (trade.EntryPrice <= 0m)
                return false;
            if (!trade.ExitPrice.HasValue || trade.ExitPrice.Value <= 0m)
                return false;
            if (trade.Quantity <= 0m)
                return false;
            if (!trade.ExitTime.HasValue)
                return false;

            // The DTO's id is a string; one that is no positive number counts as missing.
            long.TryParse(trade.Id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long tradeId);
            // A valid id that is already present means the trade was reconciled before.
            if (tradeId > 0 && session.Trades.ContainsKey(trade.Id))
                return false;
            // NumberStyles.None rejects signs and separators, so ids such as "-5" or "abc" leave
            // tradeId at 0 and get an id derived from the seed.
            if (tradeId <= 0)
                tradeId = ComputeStableTradeId(seed);

            LiveTradeDto restored = CloneTradeWithId(trade, tradeId);
            if (session.Trades.TryAdd(restored.Id, restored))
                return true;

            // After a collision, it tries up to five more ids derived from the seed plus a
            // separator and the attempt number. It gives up after six failed inserts in total.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                restored = CloneTradeWithId(trade, ComputeStableTradeId($"{seed}{Localization.Messages.Dx()}{attempt}"));
                if (session.Trades.TryAdd(restored.Id, restored))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for blank input, a missing key, a non-numeric value, or malformed JSON. A
        /// non-object root also gives null, because TryGetProperty throws and the catch handles it.
        /// Numeric strings use the invariant culture with thousands separators allowed, so
        /// "1,250.5" gives 1250.5.
        /// </summary>
        private static decimal? ExtractDecimalMetadata(string metadataJson, string metadataKey)
        {
            if (string.IsNullOrWhiteSpace(metadataJson))
                return null;
            try
            {
                using var document = JsonDocument.Parse(metadataJson);
                var root = document.RootElement;
                if (!root.TryGetProperty(metadataKey, out var value))
                    return null;
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                    return number;
                if (value.ValueKind == JsonValueKind.String
                    && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks explicit links first: tracked orders by CTraderOrderId, then live orders by
        /// BrokerOrderId. Entries keyed by the broker id itself are skipped.
        /// </summary>
        private static long? ResolveOrderId(LiveTradingService.LiveSessionEntry session, ProtoOAOrder order)
        {
            LiveTradingService.OrderResolution resolution = new LiveTradingService.OrderResolution();
            resolution.Session = session;
            long brokerOrderId = order.OrderId;
            if (brokerOrderId <= 0)
                return null;

            foreach (var (localId, tracked) in resolution.Session.TrackedOrders)
            {
                if (localId <= 0 || localId == brokerOrderId)
                    continue;
                if (tracked.CTraderOrderId == brokerOrderId)
                    return localId;
            }

            foreach (var (localId, liveOrder) in resolution.Session.Orders)
            {
                if (localId <= 0 || localId == brokerOrderId)
                    continue;
                if (liveOrder.BrokerOrderId == brokerOrderId)
                    return localId;
            }

            // The label fallback needs a positive label id, an unknown broker order, an engine,
            // trade data belonging to this session, and no tracked label order already bound to a
            // different broker order.
            resolution.LabelTradeId = ParseLabelTradeId(order.TradeData?.Label);
            if (!resolution.LabelTradeId.HasValue || resolution.LabelTradeId.Value <= 0)
                return null;
            if (resolution.Session.KnownBrokerOrders.ContainsKey(brokerOrderId))
                return null;
            if (resolution.Session.Engine == null)
                return null;
            if (!IsTradeDataForSession(resolution.Session, order.TradeData))
                return null;
            if (resolution.Session.TrackedOrders.TryGetValue(resolution.LabelTradeId.Value, out var labelOrder)
                && labelOrder.CTraderOrderId.HasValue
                && labelOrder.CTraderOrderId.Value != brokerOrderId)
                return null;

            // Any trade side other than Sell is treated as Buy.
            resolution.Direction = order.TradeData.TradeSide == ProtoOATradeSide.Sell ? OrderDirection.Sell : OrderDirection.Buy;
            // The label id is returned only if a pending engine order matches it.
            if (resolution.Session.Engine.Orders.PendingOrders.Any(resolution.MatchesPendingOrder))
                return resolution.LabelTradeId;
            return null;
        }
    }
}
